/*
 * Shows the contents of a cargo dump as a list of buttons and lets the player deposit carried
 * cargo into it. DisplayDump stores the dump and the opening player, switches the HUD to the cargo
 * dump state and rebuilds one button per non-empty stack, each calling TryTakeCargo with its
 * collection key and stack index. DepositInventory uses the stored player to drop acquireable
 * cargo parcels and credit them to the stockpile. CloseMenu restores the previous HUD state, and
 * disabling the object clears the dump's active flag.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UICargoDump : MonoBehaviour
{
    /// <summary>
    /// Buttons built by the last DisplayDump; they are destroyed before a new list is built.
    /// </summary>
    List<GameObject> oldButtons = new List<GameObject>();
    [SerializeField]
    private Transform buttonParent;
    [SerializeField]
    private GameObject cargoButton;

    private CargoDump activeDump;
    private playercontrol playerThatOpenned;

    public void DisplayDump(CargoDump dp, playercontrol pc) {
        playerThatOpenned = pc;
        UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.cargoDump;
        activeDump = dp;

        foreach(GameObject go in oldButtons) {
            Destroy(go);
        }
        oldButtons.Clear();
        foreach(KeyValuePair<int,CargoDump.CargoGroupFancy> kvp in dp.cargoCollections) {
            // index2 counts every stack, including empty ones, so it stays equal to the stack's
            // position in the list even when some stacks get no button.
            int index2 = -1;
            foreach(CargoDump.CargoGroup.CargoStack stack in kvp.Value.cargo) {
                index2++;
                if (stack.amount >= 1) {
                    GameObject go = Instantiate(cargoButton, buttonParent);
                    go.SetActive(true);
                    oldButtons.Add(go);
                    UICustomButton cb = go.GetComponent<UICustomButton>();
                    cb.text1.text = CargoParcel.GetResourceName((int)stack.cargo);
                    CargoParcel.CargoItem cargo = (CargoParcel.CargoItem)stack.cargo;
                    cb.text2.text = stack.amount.ToString();
                    CargoParcel.CargoData cd = CargoParcel.allCargoDatas.cargoDatas[(int)cargo];
                    Sprite s = Resources.Load<Sprite>("Resource Icons/" + cd.iconName);
                    cb.image.sprite = s;
                    // Copies are taken because the lambda captures variables; capturing index2
                    // itself would hand every button its value after the loop.
                    int ind = index2;
                    int id = kvp.Key;
                    // The listener uses the dp and pc passed in here, not the stored fields.
                    cb.button.onClick.AddListener(() => { dp.TryTakeCargo(pc,id,ind); });
                }
            }
        }
    }
    public void DepositInventory() {
        playerInventory pi = playerThatOpenned.inventory;
        int index = -1;
        bool success = false;
        // One total per cargo type, indexed through CargoToIndex.
        int[] cargoToGive = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        foreach (toolBase tb in pi.inventoryTools) {
            // index counts every slot, including empty ones, so it matches the slot position that
            // DropTool expects.
            index++;
            if (tb) {
                if (tb is InventoryCargo) {
                    InventoryCargo cargo = tb as InventoryCargo;
                    //Check if resource can be returned
                    CargoParcel.CargoData cd = CargoParcel.allCargoDatas.cargoDatas[(int)cargo.cargoParcel.cargoType];
                    if (cd.acquireable) {
                        // The tool in hand is dropped through QuickDropActiveTool; any other is
                        // dropped by its slot index.
                        if (playerThatOpenned.activeTool == tb)
                            pi.QuickDropActiveTool(false);
                        else
                            pi.DropTool(index);
                        

                        // Each parcel adds its type's full capacity; two parcels of one type with
                        // capacity 50 add 100.
                        cargoToGive[(int)(cargo.cargoParcel.cargoType).CargoToIndex()] += cd.capacity;
                        playerThatOpenned.cmds.CmdDestroyParcel(cargo.cargoParcel.id);
                        success = true;
                    }
                }
            }
        }

        // If nothing was acquireable the menu stays open and no sound plays.
        if (success) {
            UIAudiomanager.UIAM.stowParcel.Play();
            // The stockpile is credited only in expedition mode.
            if (GMData.GMDataScript.GameMode == GameModesData.GameModes.expedition)
                QuestManager.qm.AddToStockpile(cargoToGive, 0);
            CloseMenu();
        }
    }

    public void CloseMenu() {
        UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HUDCanvas.lastSetHUD;
    }
    private void OnDisable() {
        // The dump is marked inactive whenever this menu closes, whatever path closed it.
        activeDump.active = false;
    }
}
