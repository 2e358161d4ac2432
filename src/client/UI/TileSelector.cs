/*
 * Lists the saved ship files in the data folder as clickable tiles and acts on the chosen one in
 * one of four roles: loading it into the garage, swapping to it, selecting it against a resource
 * cost, or setting it as the sandbox ship. BuildNewTiles is the central coroutine; tab changes,
 * the thumbnail toggle, workshop installs and enabling the menu with refresh set all route through
 * it. It filters files by tag and class and can render missing thumbnails through the shared
 * garage. The activeTile, selectedSave and favoriteTile fields hold the selection state that the
 * detail panel, tag buttons and delete/load actions read. Workshop uploads chain StartSteamUpload,
 * ItemCreated and ItemSubmitted through two Steam call results, and installs copy subscribed items
 * into the data folder under a "WS " prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Steamworks;

public class TileSelector : MonoBehaviour
{
	/// <summary>
	/// Chosen per instance; it decides which handler each tile button gets in BuildNewTiles and
	/// which branch SwapShip takes.
	/// </summary>
	public enum MenuRole
	{
		loading,
		swapping,
		selecting,
		sandboxSwap
	}

	[SerializeField] public MenuRole menuRole;
	/// <summary>
	/// Current tile set; replaced wholesale at the end of each rebuild and re-sorted by SortTiles,
	/// so entries may already be destroyed objects and are null-checked where iterated.
	/// </summary>
	[SerializeField] private TSTile[] tiles = new TSTile[0];
	/// <summary>
	/// Used with tileHeight to size the scroll container: rows = count / tilesPerRow + 1.
	/// </summary>
	[SerializeField] private int tilesPerRow = 3;
	[SerializeField] private float tileHeight = 125;
	[SerializeField] private menu mainMenu;
	[SerializeField] private RectTransform tileContainer;
	[SerializeField] private RectTransform tileLayout;
	[SerializeField] private GameObject tilePrefab;
	[SerializeField] private InputField searchField;
	[SerializeField] private Scrollbar scrollbar;
	[SerializeField] private focus foc;
	[SerializeField] private Toggle thumbnailToggle;
	[SerializeField] private GridLayoutGroup gridLayoutGroup;
	/// <summary>
	/// Cell heights for the grid: the big one when thumbnails are shown, the small one for
	/// name-only tiles.
	/// </summary>
	[SerializeField] private float bigCellSize = 110;
	[SerializeField] private float smallCellSize = 20;
	/// <summary>
	/// Tile whose name matches favoriteShipName; always moved to the first sibling slot after
	/// sorting or rebuilding.
	/// </summary>
	private TSTile favoriteTile;
	[SerializeField] private GameObject generatingTilesPopup;
	/// <summary>
	/// Tile with its border lit; SelectTile, DisplayResourceCost, delete, load and upload all act
	/// on it.
	/// </summary>
	private TSTile activeTile;
	/// <summary>
	/// Set for the whole of BuildNewTiles, including the frames it yields; a second rebuild,
	/// CloseMenu and LoadActiveTile do nothing while it is true.
	/// </summary>
	public bool rebuilding;
	public bool fortsOnly;
	public bool shipsOnly;
	public SortTabSource[] sortTabs;
	[SerializeField] private Text resouceCostText;
	[SerializeField] private Text resourceStockpileText;
	[SerializeField] private Text resourceNameText;
	[SerializeField] private Text selectShipText;
	/// <summary>
	/// Rich-text tags wrapped around costs the stockpile cannot cover and around the "Cost Too
	/// High" label.
	/// </summary>
	private string startRed = "<color=red>";
	private string endRed =  "</color>"; 
	public bool fortMode;

	/// <summary>
	/// Set by DisplayResourceCost only when every shown cost is affordable, otherwise null, so
	/// SwapToSelectedShip cannot pass on a ship the player cannot pay for.
	/// </summary>
	private SaveData3 selectedShip;

	public ShipSelectedCallback shipSelectedCallback;
	public delegate void ShipSelectedCallback(SaveData3 s);

	private bool showThumbnails;
	public string sortTab = "All";
	/// <summary>
	/// Set by ItemInstalled; OnEnable rebuilds the tiles when it is true, and BuildNewTiles clears
	/// it.
	/// </summary>
	public bool refresh;
	/// <summary>
	/// Save behind activeTile; SetSelectedShipTab and UpdateDetails change and rewrite it.
	/// </summary>
	private SaveDataWrapper selectedSave;
	[SerializeField] private GameObject addToArchiveButton;
	[SerializeField] private GameObject addToFavoritesButton;
	[SerializeField] private GameObject clearTagsButton;
	[SerializeField] private TMPro.TextMeshProUGUI selectedShipDetails;
	[SerializeField]
	private RawImage selectedShipImage;

	private SortTabSource lastTabUsed;

	/// <summary>
	/// Read from PlayerPrefs in Start and set by FavoriteActiveTile; matched against file names to
	/// find favoriteTile.
	/// </summary>
	private string favoriteShipName;

	/// <summary>
	/// True from StartSteamUpload until UploadCompleteAcknowledge, blocking a second upload
	/// meanwhile, including after a failed one.
	/// </summary>
	private bool uploading;
	[SerializeField]
	private GameObject uploadMenu;
	[SerializeField]
	private GameObject uploadInProgress;
	[SerializeField]
	private GameObject uploadFailed;
	[SerializeField]
	private GameObject uploadComplete;
	/// <summary>
	/// Captured at upload start so the Steam callbacks use that ship even if the selection changes
	/// while waiting.
	/// </summary>
	private TSTile uploadingTile;

	private UGCUpdateHandle_t updateHandle;

	private PublishedFileId_t publishingFileID;
	private PublishedFileId_t[] workshopItems;
	
	/// <summary>
	/// Exits at once if a rebuild is running. Old tiles and their images are destroyed first, but
	/// the tiles array is only replaced at the end, so until then it holds destroyed objects.
	/// Because it yields when generating thumbnails, it spans several frames in the loading role.
	/// </summary>
	private IEnumerator BuildNewTiles()
	{
		if (rebuilding)
		{
			yield break;
		}
		// The cell height follows the stored preference rather than the showThumbnails field, so
		// Start gets the saved setting before it sets the toggle.
		showThumbnails = PlayerPrefs.GetInt("showThumbs") == 1;
		gridLayoutGroup.cellSize = new Vector2(gridLayoutGroup.cellSize.x,showThumbnails? bigCellSize: smallCellSize);
		rebuilding = true;
		refresh = false;
		selectedShipImage.color = Color.clear;
		string[] filesInDir = Directory.GetFiles(Application.persistentDataPath, "*.ship");
		List<TSTile> tempTiles = new List<TSTile>();
		for (int i = 0; i < tiles.Length; i++)
		{
			Destroy(tiles[i].gameObject);
			Destroy(tiles[i].GetImage());
		}

		int tileCount = 0;
		// Only the loading role touches the garage; g stays null otherwise, and the clean-up after
		// the loop keys off that.
		garage g = null;
		if (menuRole == MenuRole.loading)
		{
			g = garage.garageObj;
			g.fc.forcedOpen = true;
			generatingTilesPopup.SetActive(true);
		}

		bool generatingImages = false;
		bool showingConnectionFaces = false;
		// On the "All" tab every tag except "Archive" shows; on any other tab only files whose tag
		// equals the tab name show.
		bool showAll = sortTab == "All";
		for (int f = 0; f < filesInDir.Length; f++)
		{
			string path = filesInDir[f];
			string fileName;
			// Strips directory and extension to get the name used for loading, tile labels and
			// favourite matching, e.g. a file "Scout.ship" becomes "Scout".
			if (!path.Contains("\\"))
			{
				fileName = path.Substring(path.LastIndexOf("/")+1);
			}
			else
			{
				fileName = path.Substring(path.IndexOf("\\") + 1);
			}
			fileName = fileName.Remove(fileName.LastIndexOf("."));
			SaveDataWrapper sdw = AirshipGenerator.GetSaveFromFile(fileName);

			if (showAll)
			{
				if (sdw.tag == "Archive")	
				{
					continue;
				}
			}
			else if (sdw.tag != this.sortTab)
			{
				continue;
			}
			
			// Class values 3, 4 and 6 are the fort classes and 0, 1, 2 and 5 the non-fort ones, as
			// PopulateShipDetails labels them.
			if (fortsOnly)
			{
				if (!(sdw.shipClass == 3 || sdw.shipClass == 4 || sdw.shipClass == 6))
				{
					continue;
				}
			}

			if (shipsOnly)
			{
				if (!(sdw.shipClass == 0 || sdw.shipClass == 1 || sdw.shipClass == 2 || sdw.shipClass == 5))
				{
					continue;
				}
			}

			TSTile newTile = Instantiate(tilePrefab).GetComponent<TSTile>();
			// The lambdas capture this iteration's newTile and fileName, so each button acts on
			// its own ship.
			switch (menuRole)
			{
				case MenuRole.loading:
				newTile.butt.onClick.AddListener(delegate
				{
					SelectTile(newTile);
				});
				break;
				case MenuRole.swapping:
				case MenuRole.sandboxSwap:
				newTile.butt.onClick.AddListener(delegate
				{
					SwapShip(fileName);
				});
				break;
				case MenuRole.selecting:
				newTile.butt.onClick.AddListener(delegate
				{
					DisplayResourceCost(newTile, fileName);
				});
				break;
			}

			newTile.gameObject.SetActive(true);
			newTile.transform.SetParent(tileLayout.transform);
			newTile.GetComponent<RectTransform>().localScale = Vector3.one;
			newTile.shipName = fileName;
			tempTiles.Add(newTile);
			// Tags are ignored here, so the favourite is found on any tab where its file passes
			// the filters.
			if (fileName == favoriteShipName)
			{
				favoriteTile = newTile;
			}
			if (showThumbnails)
			{
				if (sdw.GetThumbnailFromDisk(out var tex))
				{
					newTile.SetImage(tex);
				}
				else if (menuRole == MenuRole.loading)
				{
					// While its image is generated the tile sits first, then goes to the end once
					// it has one.
					newTile.transform.SetAsFirstSibling();
					// Connection faces are hidden once, before the first render, and the previous
					// setting is restored after the loop.
					if (!generatingImages)
					{
						generatingImages = true;
						showingConnectionFaces = foc.showConnectionFaces;
						mainMenu.settingsMenu.SetShowConnectionFaces(false);
					}
					g.dismantle(true, false);
					g.loadName = fileName;
					g.HardLoad();
					// Waits a frame after loading and again after saving so the garage and the
					// saved image exist before the next step reads them.
					yield return new WaitForEndOfFrame();
					g.saveName = fileName;
					g.nameSaver.GetComponent<InputField>().text = fileName;
					SaveDataWrapper s = AirshipGenerator.GarageToFile();
					// Keeps the file's tag, since the fresh save from the garage would otherwise
					// lose which tab it belongs to.
					s.tag = sdw.tag;
					g.SaveUsingLoadedFile(s, 512);
					yield return new WaitForEndOfFrame();
					sdw.GetThumbnailFromDisk(out var tex2);
					newTile.SetImage(tex2);
					newTile.transform.SetAsLastSibling();
				}
			}
			else
			{
				newTile.SetImage(null);
			}
			newTile.t.text = fileName;
			tileCount++;
		}

		if (generatingImages)
		{
			mainMenu.settingsMenu.SetShowConnectionFaces(showingConnectionFaces);
		}
		if (g)
		{
			g.fc.forcedOpen = false;
			generatingTilesPopup.SetActive(false);
		}

		// Moves the favourite ahead of every other tile, including ones still generating images.
		if (favoriteTile)
		{
			favoriteTile.transform.SetAsFirstSibling();
		}
		tiles = tempTiles.ToArray();
		LayoutRebuilder.ForceRebuildLayoutImmediate(tileLayout);
		rebuilding = false;
	}

	public void SetHangarShip(string fileName)
	{
		// Sandbox swap: the named file becomes the local player's ship and the menu closes.
		localPlayer.localBottle.shipFile = (SaveData3)AirshipGenerator.GetSaveFromFile(fileName);
		gameObject.SetActive(false);
	}

	/// <summary>
	/// Selecting role: sums the chosen ship's resource cost, compares it with the stockpile and
	/// fills the three text columns. Only a fully affordable ship becomes selectedShip.
	/// </summary>
	public void DisplayResourceCost(TSTile tile, string fileName)
	{
		if (activeTile)
		{
			activeTile.border.SetActive(false);
		}
		activeTile = tile;
		tile.border.SetActive(true);
		SaveDataWrapper sdw = AirshipGenerator.GetSaveFromFile(fileName);
		if (sdw != null)
		{
			SaveData3 s = (SaveData3)sdw;
			QuestManager.ResourceStockpile rs = new QuestManager.ResourceStockpile();
			// When the game mode charges no resources, rs stays all zero, nothing is listed and
			// the panel shows "No Cost".
			if (GMData.GameModeShipsCostResources(lobbyPlayerManager.localLobbyPM.GetGameMode()))
			{
				// In fort mode the player's current ship parts are summed with 1, clamped at zero
				// and multiplied; the selected ship's parts are then added with 3, after the
				// multiplier.
				if (fortMode)
				{
					foreach (int objID in lobbyPlayerManager.localLobbyPM.playerShip.objID)//base ship cost
					{
						buildPrefabs.bpf.prefabs[objID].GetComponent<cubeProps>().partCost.AddToTotal(rs.resources, 1);
					}
					for (int res = 0; res < rs.resources.Length; res++)
					{
						// The multiplier is clamped to at least 1, so it can raise costs but never
						// remove them.
						rs.resources[res] = Mathf.Clamp(rs.resources[res], 0, int.MaxValue);
						rs.resources[res] *= Mathf.Clamp(QuestManager.shipCostMultiplier, 1 ,int.MaxValue);
					}
					foreach (int objID in s.objID)//selected ship cost
					{
						buildPrefabs.bpf.prefabs[objID].GetComponent<cubeProps>().partCost.AddToTotal(rs.resources, 3);
					}
				}
				else
				{
					foreach (int objID in s.objID)
					{
						buildPrefabs.bpf.prefabs[objID].GetComponent<cubeProps>().partCost.AddToTotal(rs.resources, 1);
					}
					for (int res = 0; res < rs.resources.Length; res++)
					{
						// Outside fort mode each resource is the part total minus a per-cargo
						// deduction, floored at 0, then multiplied. E.g. total 5, deduction 2,
						// multiplier 2 gives (5-2)*2 = 6.
						rs.resources[res] = Mathf.Clamp(rs.resources[res] - buildPrefabs.bpf.GetCostDeduction((int)((CargoItemExtensions.TransformIndexToCargo(res)))), 0, int.MaxValue);
						rs.resources[res] *= Mathf.Clamp(QuestManager.shipCostMultiplier, 1 ,int.MaxValue);
					}
				}
			}
			bool displayInRed = false;
			string resourceCostString = string.Empty;
			string resourceStockpileString = string.Empty;
			string resourceNameString = string.Empty;
			bool displayDetails = false;
			// Index 0 is skipped, so it is never displayed or compared. Each other resource is
			// listed only when its cost is positive, with its name, stockpile and cost on the same
			// row of the three columns.
			for (int i = 1; i < CargoParcel.allCargoDatas.acquireableCargoCount; i++)
			{
				if (rs.resources[i] > 0)
				{
					displayDetails = true;
					resourceNameString += (CargoParcel.allCargoDatas.cargoDatas[((int)CargoParcel.allCargoDatas.acquireableCargos[i])].cargoName + "\n");
					int stock = QuestManager.qm.resourceStockpile.resources[i];
					resourceStockpileString += (stock.ToString() + "\n");
					// E.g. a cost of 6 with 4 in stock is drawn red and marks the whole ship
					// unaffordable.
					if (stock >= rs.resources[i])
					{
						resourceCostString += (rs.resources[i].ToString() + "\n");
					}
					else
					{
						displayInRed = true;
						resourceCostString += startRed + (rs.resources[i].ToString() + endRed + "\n");
					}
				}
			}
			if(displayInRed)
			{
				selectedShip = null;
				selectShipText.text = startRed + "Cost Too High" + endRed;
			}
			else
			{
				selectedShip = s;
				selectShipText.text = "Select Ship";
			}
			if(!displayDetails)
			{
				resourceNameString = "No Cost";
			}
			resouceCostText.text = resourceCostString;
			resourceNameText.text = resourceNameString;
			resourceStockpileText.text = resourceStockpileString;
			PopulateShipDetails(sdw, tile.GetImage());
		}
		else
		{
			Debug.Log("Could not find ship");
		}
	}

	/// <summary>
	/// The team manager still has to allow the swap for the local player's team and captain slot
	/// before the callback fires.
	/// </summary>
	public void SwapToSelectedShip()
	{
		if (selectedShip != null)
		{
			if (DMTeamManager.DMTM.CanSwapToShip(lobbyPlayerManager.localLobbyPM.playerTeamNum, lobbyPlayerManager.localLobbyPM.playerCaptainNum, selectedShip))
			{
				shipSelectedCallback(selectedShip);
			}
		}
	}

	/// <summary>
	/// Tile handler for the swapping and sandbox roles; other roles fall through and do nothing.
	/// </summary>
	public void SwapShip(string s)
	{
		if (menuRole == MenuRole.swapping)
		{
			DMTeamManager.DMTM.SwapShip(s);
			gameObject.SetActive(false);
		}
		else if (menuRole == MenuRole.sandboxSwap)
		{
			SetHangarShip(s);
			gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Saves the preference before rebuilding, because BuildNewTiles reads the stored value, not
	/// this field.
	/// </summary>
	public void ToggleShowThumbnails(bool show)
	{
		showThumbnails = show;
		PlayerPrefs.SetInt("showThumbs",show? 1 : 0);
		StartCoroutine(BuildNewTiles());
	}

	/// <summary>
	/// Adds one tile without a rebuild; its button always calls SelectTile, whatever the role.
	/// </summary>
	public void AddTile(string n, Texture2D tex)
	{
		TSTile newTile = Instantiate(tilePrefab).GetComponent<TSTile>();
		newTile.butt.onClick.AddListener(delegate
		{
			SelectTile(newTile);
		});
		newTile.gameObject.SetActive(true);
		newTile.transform.SetParent(tileLayout.transform);
		newTile.t.text = n;
		if (showThumbnails)
		{
			newTile.SetImage(tex);
		}
		newTile.GetComponent<RectTransform>().localScale = Vector3.one;
		newTile.shipName = n;
		List<TSTile> tempTiles = new List<TSTile>(tiles);
		tempTiles.Add(newTile);
		tiles = tempTiles.ToArray();
		SortTiles();
		scrollbar.value = 1;
	}

	/// <summary>
	/// Drops destroyed tiles, orders the rest by ship name and reorders siblings to match, with the
	/// favourite first.
	/// </summary>
	public void SortTiles()
	{
		List<TSTile> tempTiles = new List<TSTile>();
		int activeTileCount = 0;
		foreach (TSTile tSTile in tiles)
		{
			if (tSTile)
			{
				tempTiles.Add(tSTile);
				activeTileCount++;
			}
		}
		tiles = tempTiles.OrderBy(n => n.shipName).ToArray();
		foreach (TSTile tSTile in tiles)
		{
			tSTile.transform.SetAsLastSibling();
		}
		if (favoriteTile)
		{
			favoriteTile.transform.SetAsFirstSibling();
		}
		// Integer division: 7 tiles at 3 per row give (7/3 + 1) * 125 = 375; 6 tiles also give
		// 375.
		tileContainer.sizeDelta = new Vector2(tileContainer.sizeDelta.x, (activeTileCount / tilesPerRow  + 1)* tileHeight);
		LayoutRebuilder.ForceRebuildLayoutImmediate(tileLayout);
	}

	public void CloseMenu()
	{
		if(!rebuilding)
		{
			gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Opens the data folder in Windows Explorer, converting Unity's forward slashes to backslashes
	/// for the argument.
	/// </summary>
	public void BrowseFiles()
	{
		System.Diagnostics.Process prc = new System.Diagnostics.Process
		{
		StartInfo = { FileName = "explorer.exe" },
		};

		string folderPath = Application.persistentDataPath;
		folderPath = folderPath.Replace("/","\\");
		prc.StartInfo.Arguments = folderPath;
		prc.Start();
	}
	/// <summary>
	/// Case-insensitive substring match on ship names; tiles marked permanentlyHidden stay hidden
	/// for any query, and an empty query shows all other tiles.
	/// </summary>
	public void SearchFor(string s)
	{
		s = s.ToLower();
		int activeTileCount = 0;
		if (s.Length > 0)
		{
			foreach(TSTile tile in tiles)
			{
				if (tile)
				{
					if (!tile.permanentlyHidden)
					{
						if (tile.shipName.ToLower().Contains(s))
						{
							activeTileCount++;
							tile.gameObject.SetActive(true);
						}
						else
						{
							tile.gameObject.SetActive(false);
						}
					}
				}
			}
		}
		else
		{
			foreach(TSTile tile in tiles)
			{
				if (tile)
				{
					if (!tile.permanentlyHidden)
					{
						activeTileCount++;
						tile.gameObject.SetActive(true);
					}
				}
			}
		}
		// Uses the same row formula as SortTiles, counting only the tiles left visible.
		tileContainer.sizeDelta = new Vector2(tileContainer.sizeDelta.x,(float)((activeTileCount / tilesPerRow + 1)* tileHeight));
		LayoutRebuilder.ForceRebuildLayoutImmediate(tileLayout);
		scrollbar.value = 1f;
	}

	/// <summary>
	/// Acts only when a ship with this tag would be shown on the current tab. It replaces the
	/// existing tile's image, or adds a new tile if no tile has that name.
	/// </summary>
	public void UpdateTileImage(string tileName, Texture2D tex, string sort)
	{
		if (sort == sortTab || (sortTab == "All" && sort != "Archive"))
		{
			foreach (TSTile tile in tiles)
			{
				if (tile && tile.shipName == tileName)
				{
					if (showThumbnails)
					{
						// The old texture is destroyed before the new one is assigned. With
						// thumbnails off the image is left alone.
						Destroy(tile.GetImage());
						tile.SetImage(tex);
					}
					return;
				}
			}
			AddTile(tileName, tex);
		}
		else
		{
			return;
		}
	}

	/// <summary>
	/// The search field is focused so typing filters at once. A pending refresh from a workshop
	/// install is applied here, and in the loading role the detail panel is refilled from disk for
	/// the tile still active.
	/// </summary>
	public void OnEnable()
	{
		searchField.Select();
		if (QuestManager.qm)
		{
			QuestManager.qm.challengeMenu.SetActive(false);
			QuestManager.qm.cosmeticMenu.SetActive(false);
		}

		if (refresh)
		{
			StartCoroutine(BuildNewTiles());
		}

		if (activeTile)
		{
			if (menuRole == MenuRole.loading)
			{
				var sdw = AirshipGenerator.GetSaveFromFile(activeTile.shipName);
				selectedSave = sdw;
				sdw.GetThumbnailFromDisk(out var tex);
				PopulateShipDetails(sdw, tex);
			}
		}
	}

	/// <summary>
	/// A second click on the active tile loads it; a click on another tile makes it active and
	/// shows its details. Passing null clears the selection and hides all tag buttons.
	/// </summary>
	public void SelectTile(TSTile t)
	{
		if (activeTile)
		{
			activeTile.border.SetActive(false);
			// The preview texture is destroyed only when the previous tile holds no image; a
			// texture still held by a tile is left to that tile.
			if (!activeTile.GetImage())
			{
				if (selectedShipImage.texture)
				{
					Destroy(selectedShipImage.texture);
				}
			}
		}

		if (!t)
		{
			addToArchiveButton.SetActive(false);
			addToFavoritesButton.SetActive(false);
			clearTagsButton.SetActive(false);
			activeTile = t;
			return;
		}

		if (t == activeTile)
		{
			LoadActiveTile();
			t.border.SetActive(true);
		}
		else
		{
			activeTile = t;
			t.border.SetActive(true);
			selectedSave = AirshipGenerator.GetSaveFromFile(t.shipName);
			if (selectedSave != null)
			{
				PopulateShipDetails(selectedSave, t.GetImage(true));
			}

			// Workshop ships get no tag buttons, archived or favourite ships only the clear
			// button, and any other tag both archive and favourite.
			switch(selectedSave.tag)
			{
				case "Workshop":
				addToArchiveButton.SetActive(false);
				addToFavoritesButton.SetActive(false);
				clearTagsButton.SetActive(false);
				break;
				case "Archive":
				case "Favorite":
				addToArchiveButton.SetActive(false);
				addToFavoritesButton.SetActive(false);
				clearTagsButton.SetActive(true);
				break;
				default:
				addToArchiveButton.SetActive(true);
				addToFavoritesButton.SetActive(true);
				clearTagsButton.SetActive(false);
				break;
			}
		}
	}

	/// <summary>
	/// Builds the detail text as name, weight class with hull class, mass in thousands, cargo
	/// capacity and speed, one per line. E.g. mass 15000 with class 1 gives "Medium Airship" and
	/// "15k". A missing texture makes the preview transparent.
	/// </summary>
	void PopulateShipDetails(SaveDataWrapper ship, Texture t)
	{
		if (t)
		{
			selectedShipImage.texture = t;
			selectedShipImage.color = Color.white;
		}
		else
		{
			selectedShipImage.color = Color.clear;
		}
		string s = ship.shipName+"\n";
		if (ship.mass < 10000)
		{
			s += "Light ";
		}
		else if (ship.mass < 20000)
		{
			s += "Medium ";
		}
		else
		{
			s += "Heavy ";
		}
		switch(ship.shipClass)
		{
			case 0:
			s += "None\n";
			break;
			case 1:
			s += "Airship\n";
			break;
			case 2:
			s += "Watercraft\n";
			break;
			case 3:
			s += "Airfort\n";
			break;
			case 4:
			s += "Waterfort\n";
			break;
			case 5:
			s += "Landship\n";
			break;
			case 6:
			s += "Landfort\n";
			break;
		}
		s += (ship.mass/1000).ToString("0.")+"k";
		s += "\n";
		s += ship.cargoCapacity.ToString();
		s += "\n"+ship.speed.ToString("0.0");

		selectedShipDetails.text = s;
	}

	/// <summary>
	/// Stores the tab so Start restores it next time, moves the active indicator and rebuilds the
	/// list for the new filter.
	/// </summary>
	public void SetSortTab(SortTabSource sts)
	{
		sortTab = sts.sortString;
		if (lastTabUsed)
		{
			lastTabUsed.activeIndicator.SetActive(false);
		}
		lastTabUsed = sts;
		sts.activeIndicator.SetActive(true);
		PlayerPrefs.SetString("lastSortTab",sortTab);
		StartCoroutine(BuildNewTiles());
	}

	/// <summary>
	/// Writes the new tag to the ship file, then updates the view. An empty old tag counts as
	/// "All". A ship leaving the tab it was shown on, or being archived from "All", has its tile
	/// hidden permanently without a rebuild. A ship tagged into the current tab triggers a rebuild.
	/// </summary>
	public void SetSelectedShipTab(string s)
	{
		string previousTag = selectedSave.tag;
		selectedSave.tag = s;
		if (previousTag == null || previousTag.Length ==0)
		{
			previousTag = "All";
		}
		AirshipGenerator.SaveShipAsFile(selectedSave);
		if (previousTag == sortTab && (sortTab != "All" || s == "Archive"))
		{
			activeTile.gameObject.SetActive(false);
			activeTile.permanentlyHidden = true;
			SelectTile(null);
		}
		else if (s == sortTab)
		{
			SelectTile(null);
			StartCoroutine(BuildNewTiles());
		}
		else
		{
			SelectTile(null);
			SelectTile(activeTile);
		}
	}

	/// <summary>
	/// Keeps the garage's save name, saves under "autosave", rebuilds the garage from the selected
	/// save, saves and reloads "autosave", then restores the name.
	/// </summary>
	public void UpdateDetails()
	{
		garage g = garage.garageObj;
		string saveNameTemp = g.saveName;
		g.saveName = "autosave";
		g.hardSave();
		g.dismantle(false, false);
		AirshipGenerator.FileToHangar((SaveData3)selectedSave, g);
		g.PostLoad();
		g.hardSave();
		g.loadName = "autosave";
		g.HardLoad();
		g.saveName = saveNameTemp;
		// The tile is kept first because SelectTile(null) clears activeTile; reselecting it then
		// takes the not-active branch and reloads the save and details.
		TSTile tempTile = activeTile;
		SelectTile(null);
		SelectTile(tempTile);
	}

	/// <summary>
	/// The favourite is stored in PlayerPrefs, sorted to the front and tagged "Favorite" in its
	/// file.
	/// </summary>
	public void FavoriteActiveTile()
	{
		if (activeTile)
		{
			favoriteTile = activeTile;
			favoriteShipName = activeTile.shipName;
			SetFavoriteShip(activeTile.shipName);
			SortTiles();
			SetSelectedShipTab("Favorite");
		}
	}

	public void SetFavoriteShip(string s)
	{
		PlayerPrefs.SetString("favShip",s);
	}

	/// <summary>
	/// Ignored during a rebuild; otherwise loads the ship into the garage, switches the menu to
	/// building mode and closes.
	/// </summary>
	public void LoadActiveTile()
	{
		if (activeTile)
		{
			if (!rebuilding)
			{
				LoadByName(activeTile.shipName);
				foc.menus.menuMode = menu.MenuMode.building;
				gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// The tile is hidden and marked permanentlyHidden rather than destroyed, so searches keep it
	/// hidden until the next rebuild.
	/// </summary>
	public void DeleteActiveTile()
	{
		if (activeTile)
		{
			DeleteByName(activeTile.shipName);
			activeTile.gameObject.SetActive(false);
			activeTile.permanentlyHidden = true;
		}
	}

	public void DeleteByName(string n)
	{
		garage.garageObj.loadName = n;
		garage.garageObj.deleteBot();
	}

	public void LoadByName(string n)
	{
		garage.garageObj.loadName = n;
		garage.garageObj.HardLoad();
	}

	/// <summary>
	/// Restores the last tab, defaulting to "All" and saving that default. It lights the matching
	/// indicator and starts the first rebuild, which reads the thumbnail preference before its
	/// first yield, so the toggle below gets the loaded value.
	/// </summary>
	void Start()
	{
		sortTab = PlayerPrefs.GetString("lastSortTab");
		if (sortTab == null || sortTab.Length < 1)
		{
			sortTab = "All";
			PlayerPrefs.SetString("lastSortTab",sortTab);
		}
		foreach(SortTabSource sts in sortTabs)
		{
			bool b = sortTab == sts.sortString;
			sts.activeIndicator.SetActive(b);
			if (b)
			{
				lastTabUsed = sts;
			}
		}
		favoriteShipName = PlayerPrefs.GetString("favShip");
		searchField.Select();
		StartCoroutine(BuildNewTiles());
		// Registers for Steam item-install events, handled by ItemInstalled.
		Callback<ItemInstalled_t>.Create(ItemInstalled);
		thumbnailToggle.isOn = showThumbnails;
		ListResourceStockpile();
	}

	void ListResourceStockpile()
	{
		if (resourceStockpileText)
		{
			resouceCostText.text = string.Empty;
			resourceNameText.text = string.Empty;
			resourceStockpileText.text = string.Empty;
		}
	}

	public void UploadCompleteAcknowledge()
	{
		uploading = false;
		uploadFailed.SetActive(false);
		uploadComplete.SetActive(false);
	}

	/// <summary>
	/// Opens the workshop page in the Steam overlay.
	/// </summary>
	public void OpenWorkshop()
	{
		SteamFriends.ActivateGameOverlayToWebPage("steam://url/SteamWorkshopPage/647740");
	}


	/// <summary>
	/// Only installs for this app id are copied; the list is then marked stale and rebuilt at once
	/// if the menu is showing.
	/// </summary>
	void ItemInstalled(ItemInstalled_t item)
	{
		if (item.m_unAppID.m_AppId == 647740)
		{
			InstallItem(item.m_nPublishedFileId);

			refresh = true;
			if (gameObject.activeInHierarchy)
			{
				StartCoroutine(BuildNewTiles());
			}
		}
	}

	/// <summary>
	/// Second upload step, run when the Steam create call returns. On success it sets title,
	/// preview image, visibility, description and tags, then points the content at a temp folder
	/// holding just this ship's file and submits. On failure it shows the failed panel and cancels
	/// both call results.
	/// </summary>
	public void ItemCreated(CreateItemResult_t result, bool failure)
	{
		Debug.Log("Item " + result.m_nPublishedFileId.ToString() + " created with result: " + result.m_eResult.ToString());
		if (result.m_eResult == EResult.k_EResultOK)
		{
			publishingFileID = result.m_nPublishedFileId;
			updateHandle = SteamUGC.StartItemUpdate(new AppId_t(647740), publishingFileID);
			
			SteamUGC.SetItemTitle(updateHandle, uploadingTile.shipName);
			SteamUGC.SetItemPreview(updateHandle, Application.persistentDataPath+"/images/"+uploadingTile.shipName+".png");
			SteamUGC.SetItemVisibility(updateHandle, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic);
			SteamUGC.SetItemDescription(updateHandle, uploadingTile.shipName+" by "+SteamManager.Instance.steamName);
			SaveData3 s = (SaveData3)AirshipGenerator.GetSaveFromFile(uploadingTile.shipName);
			float mass = buildPrefabs.bpf.GetMassFromSave(s);
			// Tags use the same mass thresholds as the detail panel, plus "Free" when no entry of
			// the cost array is positive.
			List<string> tags = new List<string>();
			if (mass < 10000)
			{
				tags.Add("Light");
			}
			else if (mass < 20000)
			{
				tags.Add("Medium");
			}
			else
			{
				tags.Add("Heavy");
			}
			int[] costs = buildPrefabs.bpf.GetShipCostFromSave(s);
			bool free = true;
			foreach(int i in costs)
			{
				if (i >0)
				{
					free = false;
					break;
				}
			}
			if (free)
			{
				tags.Add("Free");
			}
			SteamUGC.SetItemTags(updateHandle, tags);
			// The temp folder is emptied and recreated so the uploaded content holds only the
			// current ship file.
			if (!Directory.Exists(Application.persistentDataPath+"/temp/"))
			{
				Directory.CreateDirectory(Application.persistentDataPath+"/temp/");
			}
			else
			{
				foreach(string path in Directory.GetFiles(Application.persistentDataPath+"/temp/"))
				{
					File.Delete(path);
				}
				Directory.Delete(Application.persistentDataPath+"/temp/");
				Directory.CreateDirectory(Application.persistentDataPath+"/temp/");
			}
			File.Copy(Application.persistentDataPath+"/"+uploadingTile.shipName+".ship",Application.persistentDataPath+"/temp/"+uploadingTile.shipName+".ship");
			SteamUGC.SetItemContent(updateHandle, Application.persistentDataPath+"/temp/");
			// If the legal agreement is still pending, the item page opens in the overlay; the
			// submit still goes ahead.
			if (result.m_bUserNeedsToAcceptWorkshopLegalAgreement)
			{
				Debug.Log("Must accept agreement");
				SteamFriends.ActivateGameOverlayToWebPage("steam://url/CommunityFilePage/"+result.m_nPublishedFileId.ToString());
			}

			m_SubmitItemUpdateResult.Set(SteamUGC.SubmitItemUpdate(updateHandle,"Original Upload"),ItemSubmitted);
		}
		else
		{
			Debug.Log("Create failed "+result.ToString());
			uploadInProgress.SetActive(false);
			uploadFailed.SetActive(true);
			m_CreateItemResult.Cancel();
			m_SubmitItemUpdateResult.Cancel();
		}
	}

	public void OpenTermsOfService()
	{
		SteamFriends.ActivateGameOverlayToWebPage("http://www.steamcommunity.com/sharedfiles/workshoplegalagreement");
	}

	/// <summary>
	/// Last upload step: shows success and opens the item page, or shows failure. Both call results
	/// are cancelled, but uploading stays true until the user acknowledges.
	/// </summary>
	public void ItemSubmitted(SubmitItemUpdateResult_t result, bool failure)
	{
		uploadInProgress.SetActive(false);
		if (result.m_eResult == EResult.k_EResultOK)
		{
			uploadComplete.SetActive(true);
			SteamFriends.ActivateGameOverlayToWebPage("steam://url/CommunityFilePage/"+publishingFileID.ToString());
		}
		else
		{
			Debug.Log("Upload failed "+result.m_eResult.ToString());
			uploadFailed.SetActive(true);
		}
		m_CreateItemResult.Cancel();
		m_SubmitItemUpdateResult.Cancel();
	}

	/// <summary>
	/// Names starting "Ex " or "WS" are refused; "WS " is the prefix InstallItem gives downloaded
	/// workshop ships.
	/// </summary>
	public void StartSteamUpload()
	{
		if (activeTile && !uploading)
		{
			if (activeTile.shipName.StartsWith("Ex "))
			{
				ChatManager.chatManager.AddMessage("Cannot upload example ship", null, null);
				return;
			}
			else if (activeTile.shipName.StartsWith("WS"))
			{
				ChatManager.chatManager.AddMessage("Cannot upload workshop ships", null, null);
				return;
			}
			uploadMenu.SetActive(false);
			uploadInProgress.SetActive(true);
			uploading = true;
			uploadingTile = activeTile;
			m_CreateItemResult.Set(SteamUGC.CreateItem(new AppId_t(647740), EWorkshopFileType.k_EWorkshopFileTypeCommunity), new CallResult<CreateItemResult_t>.APIDispatchDelegate(ItemCreated));
		}
		else
		{
			ChatManager.chatManager.AddMessage("No ship selected", null, null);
		}
	}

	/// <summary>
	/// Sizes the array from the subscription count, fills it, and installs each entry in turn.
	/// </summary>
	public void DownloadAllShipsFromWorkshop()
	{
		uint subCount = SteamUGC.GetNumSubscribedItems();
		workshopItems = new PublishedFileId_t[subCount];
		SteamUGC.GetSubscribedItems(workshopItems,subCount);
		foreach (PublishedFileId_t item in workshopItems)
		{
			InstallItem(item);
		}
	}

	/// <summary>
	/// Copies each .ship file of an installed item into the data folder as "WS &lt;name&gt;.ship"
	/// tagged "Workshop"; items not installed are only logged.
	/// </summary>
	void InstallItem(PublishedFileId_t itemID)
	{
		if ((SteamUGC.GetItemState(itemID) & (uint)EItemState.k_EItemStateInstalled) > 0)
		{
			UInt64 sizeOnDisk;
			string installFolder;
			// Despite its name, this value is passed where GetItemInstallInfo takes the size limit
			// for the returned folder string; the item's timestamp comes back in timeCreated.
			uint timeStamp = 1000000;
			uint timeCreated;
			SteamUGC.GetItemInstallInfo(itemID, out sizeOnDisk, out installFolder, timeStamp, out timeCreated);
			foreach(string path in Directory.GetFiles(installFolder, "*.ship"))
			{
				string fileName;
				if (!path.Contains("\\"))
				{
					fileName = path.Substring(path.LastIndexOf("/")+1);
				}
				else
				{
					fileName = path.Substring(path.LastIndexOf("\\")+1);
				}
				fileName = fileName.Remove(fileName.LastIndexOf("."));
				string newPath = (Application.persistentDataPath+"/WS "+fileName+".ship");
				if (File.Exists(newPath))
				{
					DateTime writeTime = File.GetLastWriteTime(newPath);
					// Converts the local copy's write time to seconds since 1970 to compare with
					// the Steam timestamp. E.g. a copy written at 100 and an item stamped 200 is
					// overwritten; stamped 50, it is kept.
					TimeSpan t = writeTime - new DateTime(1970,1,1);
					uint s = (uint)t.TotalSeconds;
					if (timeCreated > s)
					{
						File.Copy(path, newPath, true);
						SaveDataWrapper shipFile = AirshipGenerator.GetSaveFromFile("WS " + fileName);
						shipFile.tag = "Workshop";
						AirshipGenerator.SaveShipAsFile(shipFile);
					}
				}
				else
				{
					File.Copy(path, newPath, false);
					SaveDataWrapper shipFile = AirshipGenerator.GetSaveFromFile("WS " + fileName);
					shipFile.tag = "Workshop";
					AirshipGenerator.SaveShipAsFile(shipFile);
				}
			}
		}
		else
		{
			Debug.Log("Item not installed");
		}
	}

	/// <summary>
	/// Held as fields so each pending Steam request keeps its handler until it returns or is
	/// cancelled.
	/// </summary>
	private CallResult<CreateItemResult_t> m_CreateItemResult = new CallResult<CreateItemResult_t>();
	private CallResult<SubmitItemUpdateResult_t> m_SubmitItemUpdateResult = new CallResult<SubmitItemUpdateResult_t>();

	/// <summary>
	/// Destroys each tile and its image with this menu.
	/// </summary>
	private void OnDestroy()
	{
		for (int i = 0; i < tiles.Length; i++)
		{
			Destroy(tiles[i].gameObject);
			Destroy(tiles[i].GetImage());
		}
	}
}
