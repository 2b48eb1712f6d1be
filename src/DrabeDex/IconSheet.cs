using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace DrabeDex;

/// <summary>
/// The tools' icons, cut from one image embedded in the assembly: "&lt;name&gt;.png" is a strip of
/// square icons side by side, and "&lt;name&gt;.txt" names them, one id a line, left to right.
/// </summary>
public sealed class IconSheet
{
	private readonly Dictionary<string, Sprite> _icons = new();

	public IconSheet(Assembly assembly, string name, Action<string> warn)
	{
		using Stream png = assembly.GetManifestResourceStream(name + ".png");
		using Stream ids = assembly.GetManifestResourceStream(name + ".txt");
		if (png == null || ids == null)
		{
			warn?.Invoke("Icon sheet " + name + " is missing; the tools keep the game's icons.");
			return;
		}
		var bytes = new byte[png.Length];
		png.ReadExactly(bytes);
		var sheet = new Texture2D(2, 2);
		if (!LoadPng(sheet, bytes))
		{
			warn?.Invoke("Icon sheet " + name + " could not be read; the tools keep the game's icons.");
			return;
		}
		int side = sheet.height, cell = 0;
		foreach (string line in new StreamReader(ids).ReadToEnd().Split('\n'))
		{
			string id = line.Trim();
			if (id.Length == 0) continue;
			if ((cell + 1) * side > sheet.width) break;
			_icons[id] = Sprite.Create(sheet, new Rect(cell * side, 0, side, side), new Vector2(0.5f, 0.5f));
			cell++;
		}
	}

	/// <summary>The icon of that id, or the fallback when the sheet has none.</summary>
	public Sprite For(string id, Sprite fallback = null) => _icons.TryGetValue(id, out var sprite) ? sprite : fallback;

	/// <summary>Decodes a PNG into the texture; false when the bytes are no image.</summary>
	public static bool LoadPng(Texture2D texture, byte[] bytes) => bytes != null && bytes.Length > 0 && texture.LoadImage(bytes);
}
