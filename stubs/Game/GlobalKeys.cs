// Stand-in for the game's GlobalKeys: the world settings the code asks about.
public enum GlobalKeys { NoWorkbench }
