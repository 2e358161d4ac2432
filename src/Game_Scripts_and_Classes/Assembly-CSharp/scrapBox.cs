/*
 * Holds scrap up to maxScrap and moves it between the box and a player's inventory: Activate
 * deposits and ActivateAbortion withdraws. Every assignment to scrapCount is clamped and shown as
 * an animator level. Outside the server the box count changes locally, and CmdDecrementScrap sends
 * a signed amount. SyncScrap reports the count in tenths, and shipPart.ApplySync operation 2
 * divides it back.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class scrapBox : Activatable {
	[SerializeField]
	private int maxScrap = 120;

	private float _scrapCount;

	private readonly string scrapString = "Scrap Level";

	[SerializeField]
	private int maxScrapLevels = 6;

	[SerializeField]
	private Animator a;

	private int scrapHash;
	public float GetMaxScrap(){
		return maxScrap;

	}
	public float scrapCount{
		get{ return _scrapCount; }
		set{ _scrapCount = Mathf.Clamp (value, 0f, maxScrap);
			RemoveScrap ();
		}
	}

	public override void Awake(){
		scrapHash = Animator.StringToHash (scrapString);
		
		base.Awake ();
		sp.syncState += SyncScrap;
		sp.initialize += Initialize;
		// The box starts full. The value goes to the field directly so RemoveScrap does not run
		// here.
		_scrapCount = maxScrap;
		sp.SubscribeDisableRebuild (DisablePart, ResetPart);
	}

	void Initialize(){
		sp.sm.sProps.scrapBoxes.Add (this);
	}

	void ResetPart(){
		scrapCount = 0;
	}

	void DisablePart(){
	}

	void SyncScrap(shipPart.BuildableSyncMessage syncMessage){
		if (scrapCount < maxScrap) {
			// The value is in tenths and truncated by the cast: 37.25 sends 372 and arrives as
			// 37.2.
			syncMessage.AddEntry (sp.partNum, 2, (uint)(scrapCount * 10));
		}

	}

	/// <summary>
	/// With nothing in the inventory, activation falls through to taking scrap out instead.
	/// </summary>
	public override bool Activate(playercontrol activator){
		if (scrapCount < maxScrap) {
			var inv = activator.inventory;
			if (inv.scrap <= 0) {
				ActivateAbortion (activator);
				return false;
			}
			// The deposit is the smaller of carried scrap and free space; for example, 50 carried
			// into a box at 100/120 moves 20.
			float olapDown = Mathf.Clamp (inv.scrap, 0, maxScrap - scrapCount);
			if (olapDown > 0) {
				if (!sm.isServer) {
					scrapCount += olapDown;
				}
				inv.scrap -= olapDown;
				UIAudiomanager.UIAM.stowScrap.Play ();
				// The amount is negative for a deposit and positive for the withdrawal below.
				activator.cmds.CmdDecrementScrap (sm.gameObject, sp.partNum, -olapDown);
				return true;
			}	
		} else {
			ActivateAbortion (activator);
		}
		return false;
	}

	public override void ActivateAbortion(playercontrol activator){
		var inv = activator.inventory;
		if (scrapCount > 0) {
			// The withdrawal is the smaller of box contents and free inventory space.
			float olapUp = Mathf.Clamp (scrapCount, 0, inv.maxScrap - inv.scrap);
			if (olapUp > 0) {
				if (!sm.isServer) {
					scrapCount -= olapUp;
				}
				inv.scrap += olapUp;
				UIAudiomanager.UIAM.takeScrap.Play ();
				inv.plcon.cmds.CmdDecrementScrap (sm.gameObject, sp.partNum, olapUp);
			}	
		} 
	}

	public override string GetNote(){
		var invScrap = playercontrol.localPC.inventory.scrap;
		if (scrapCount <= 0){
			if (invScrap > 0) {
			return "Empty\nHold E: Deposit Scrap";
		} else {
				return "Empty";
			}
		} else if(invScrap >= playercontrol.localPC.inventory.maxScrap){
			if (scrapCount < maxScrap) {
				return "Inventory Full\nHold E: Deposit Scrap: " + scrapCount.ToString ("F1");
			} else {
				return "Inventory Full\nScrap Box Full";
			}
		} else {
			return "Tap E: Take Scrap: " + scrapCount.ToString ("F1") + "\nHold E: Deposit Scrap";
			}
	}

	void RemoveScrap(){

		// Integer level: maxScrap 120 over 6 levels steps by 20, so 59 gives 60/20 = 3 and 120
		// gives 121/20 = 6.
		int pipThis = (Mathf.RoundToInt(scrapCount) + 1)/ (maxScrap / maxScrapLevels);

		a.SetInteger(scrapHash, pipThis);
	
		a.Update (.1f);

	}

}
