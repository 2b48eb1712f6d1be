/*
 * Sets the static callbacks of DrabeDex.StabilityMeter so the meter is always wanted and shows
 * support values only when the config entry is on. It then patches the meter through this module's
 * Harmony instance and attaches the meter component to this object, which OnDestroy removes again.
 */
using System;
using BepInEx.Configuration;
using SolveRa;
using UnityEngine;

namespace StabilityMeter;

public class Plugin : FentetorModule
{
	public const string Guid = "fentetor.valheim.stabilitymeter";
	public const string Name = "Fentetor's Stability Meter";
	public const string Version = "1.0.0";

	private static ConfigEntry<bool> _showValue = null!;
	private DrabeDex.StabilityMeter _meter = null!;

	private void Awake()
	{
		_showValue = Config.Bind("Stability Meter", "Show support value", false,
			"Also show the support numbers behind the percentage: the final support, the most this material can have, and the least it needs to stand (below that it collapses).");

		// The lambdas read their values each time they are called, so a changed setting is seen on
		// the next call.
		DrabeDex.StabilityMeter.Wanted = () => true;
		DrabeDex.StabilityMeter.ShowValue = () => _showValue.Value;
		DrabeDex.StabilityMeter.Patch(ModuleHarmony);

		_meter = gameObject.AddComponent<DrabeDex.StabilityMeter>();
	}

	private void OnDestroy()
	{
		if (_meter) Destroy(_meter);
	}
}
