// Stand-in for the game's GlobalKeys: the world rules the code reads.
public enum GlobalKeys { NoBuildCost, NoWorkbench, AllPiecesUnlocked }
