// Stand-in for the game's GlobalKeys: the world settings the code asks about.
public enum GlobalKeys { NoWorkbench }
// Stand-in for the game's GlobalKeys: the world rules the code reads.
public enum GlobalKeys { NoBuildCost, NoWorkbench, AllPiecesUnlocked }
