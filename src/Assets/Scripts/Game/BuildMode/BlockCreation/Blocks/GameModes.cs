using UnityEngine;

public static class GameModesData {
	public enum GameModes {
		sand,
		expedition,
		battlefield,
		island,
		outpost,
		Survival,
		Custom = expedition, // playerHP's name for the mode whose dead pick a respawn chamber: the expedition
		Tournament = 7,
	}
}
