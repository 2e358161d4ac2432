using UnityEngine;

public static class GameModesData {
	public enum GameModes {
		sand,
		expedition,
		battlefield,
		island,
		outpost,
		Survival,
		Custom,
		Tournament,
	}
}
