/*
 * An activatable board that swaps one cargo resource in the QuestManager stockpile for another,
 * priced by their gold values, and can open a trade menu of further offers. Start fills the price
 * texts and ties a reputation blocker to the fort's reputation challenge. While the blocker is
 * active, GetNote reports low reputation and the board's Exchange does nothing. Each TradeOffer
 * runs its own exchange from a menu button, with the same mode and stock checks but no reputation
 * check.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class ResourceExchangeBoard : Activatable
{
    [SerializeField]
    private int takeAmount;

    [SerializeField]
    private CargoParcel.CargoItem takesResource;

    [SerializeField]
    private CargoParcel.CargoItem givesResource;

    [SerializeField]
    private QuestManager.Challenge completesChallenge;

    [SerializeField]
    private Text takeResourceAmountText;

    [SerializeField]
    private Text giveResourceAmountText;

    [SerializeField]
    private GameObject reputationBlocker;

    [SerializeField]
    private Text reputationBlockerText;

    [SerializeField]
    private int progressRequired;

    [SerializeField]
    private Fortress fort;

    /// <summary>
    /// Offers listed by OpenTradeUI. Each one uses its own terms, not the board's fields.
    /// </summary>
    [SerializeField]
    private TradeOffer[] tradeOffers = new TradeOffer[0];

    [SerializeField]
    private GameObject tradeUITabPrefab;

    [SerializeField]
    private string uiHeader = string.Empty;

    [SerializeField]
    private string uiBody = string.Empty;

    private void Start()
    {
        if (takeResourceAmountText)
        {
            takeResourceAmountText.text = takeAmount.ToString();

            // cargoDatas is indexed by the enum's raw value, while the stockpile and delta arrays
            // further down use CargoToIndex.
            CargoParcel.CargoData takeResourceData = CargoParcel.allCargoDatas.cargoDatas[(int)takesResource];

            CargoParcel.CargoData giveResourceData = CargoParcel.allCargoDatas.cargoDatas[(int)givesResource];

            // Integer division drops the remainder. Taking 10 of a resource worth 5 gold gives 50,
            // and at 20 gold per unit of the given resource the text shows 2.
            int amount = takeResourceData.goldValue * takeAmount;

            amount = amount / giveResourceData.goldValue;

            giveResourceAmountText.text = amount.ToString();
        }

        // Skipped when no fort is assigned, which leaves the blocker in whatever state the scene
        // gave it. GetNote and Exchange still read the blocker, so it must be assigned.
        if (fort && QuestManager.qm)
        {
            UpdateReputationBlocker(QuestManager.qm.GetChallengeProgress(fort.reputationChallenge));

            // Later reputation changes reported by the fort keep the blocker current.
            fort.ReputationUpdate += UpdateReputationBlocker;
        }
    }

    public override string GetNote()
    {
        if (reputationBlocker.activeSelf)
        {
            return "Reputation Too Low";
        }

        return "E: Exchange Coins";
    }

    public void UpdateReputationBlocker(int r)
    {
        if (QuestManager.qm)
        {
            // For example, progress 3 with progressRequired 5 shows the blocker reading 3 over 5,
            // and reaching 5 hides it.
            if (r >= progressRequired)
            {
                reputationBlocker.SetActive(false);
            }
            else
            {
                reputationBlocker.SetActive(true);

                reputationBlockerText.text = "Reputation\nToo Low\n\n" + r + "\n/" + progressRequired;
            }


        }
    }

    public override bool Activate(playercontrol activator)
    {
        // The outcome of the exchange is not passed on; the return value is whatever the base
        // activation gives.
        Exchange();
        return base.Activate(activator);
    }

    public void OpenTradeUI(playercontrol pc)
    {
        // Switches the HUD to its contracts state and reuses the contract selector as a generic
        // list.
        UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.contracts;

        HUDContractSelector genericContractSelector = UI_HUDManager.HUDCanvas.contractContainer;

        genericContractSelector.OpenGeneric(uiHeader, uiBody);

        foreach (TradeOffer to in tradeOffers)
        {
            // An offer is listed only when its required challenge is complete and its hide
            // challenge is not.
            if (QuestManager.qm.IsChallengeComplete(to.requiresChallenge) && !QuestManager.qm.IsChallengeComplete(to.hideIfCompleted))
            {

                // A new tab is built every time the menu opens, and panel is overwritten so it
                // points at the newest tab for that offer.
                GameObject clone = Instantiate(tradeUITabPrefab);

                GenericSelector tradeOfferTab = clone.GetComponent<GenericSelector>();

                tradeOfferTab.mainText.text = to.tradeString;

                to.panel = tradeOfferTab.gameObject;

                tradeOfferTab.buttonText.text = "Purchase";

                tradeOfferTab.acceptButton.onClick.AddListener(to.Exchange);

                genericContractSelector.AddButton(tradeOfferTab.gameObject);
            }
        }


    }

    [System.Serializable]
    private class TradeOffer
    {
        [SerializeField]
        public int takeAmount;

        [SerializeField]
        public CargoParcel.CargoItem takesResource;

        [SerializeField]
        public CargoParcel.CargoItem givesResource;

        [SerializeField]
        public QuestManager.Challenge completesChallenge;

        [SerializeField]
        public QuestManager.Challenge hideIfCompleted;

        [SerializeField]
        public QuestManager.Challenge requiresChallenge;

        [SerializeField, TextArea(3, 20)]
        public string tradeString = string.Empty;

        [SerializeField]
        private bool hideWhenAccepted;

        [SerializeField]
        public bool fixedReward;

        [SerializeField]
        public int rewardSize;

        /// <summary>
        /// Not saved; it is filled only once OpenTradeUI has built a tab for this offer.
        /// </summary>
        [System.NonSerialized]
        public GameObject panel;

        public void Exchange()
        {
            string name = takesResource.GetCargoName();

            // Both checks run before any state changes, so a refused trade advances no challenge
            // and moves no cargo.
            if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            {
                ChatManager.chatManager.AddMessage(name + " can only be exchanged on an expedition.", null, Color.red);
                return;
            }

            if (QuestManager.qm.resourceStockpile.resources[takesResource.CargoToIndex()] < takeAmount)
            {
                ChatManager.chatManager.AddMessage("Insufficient " + name + " to exchange.", null, Color.red);
                return;
            }

            QuestManager.qm.AdvanceChallenge(completesChallenge, 1);

            int amountToExchange;

            // With fixedReward set, rewardSize is paid regardless of gold values. Otherwise the
            // same integer gold ratio as the board is used.
            if (fixedReward)
            {
                amountToExchange = rewardSize;
            }
            else
            {
                CargoParcel.CargoData takeResourceData = CargoParcel.allCargoDatas.cargoDatas[(int)takesResource];
                CargoParcel.CargoData giveResourceData = CargoParcel.allCargoDatas.cargoDatas[(int)givesResource];

                amountToExchange = takeResourceData.goldValue * takeAmount;

                amountToExchange = amountToExchange / giveResourceData.goldValue;
            }



            // A delta array in which one slot drops by takeAmount and one rises by the reward,
            // with every other slot left at 0. If both resources map to the same slot, the net
            // change is the reward minus takeAmount.
            int[] cargoes = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

            cargoes[takesResource.CargoToIndex()] -= takeAmount;
            cargoes[givesResource.CargoToIndex()] += amountToExchange;

            QuestManager.qm.AddToStockpile(cargoes, 11);

            //once the offer has been fulfilled and gotten the reward, hide the offer if it's been marked to

            if (hideWhenAccepted && panel)
            {
                panel.SetActive(false);
            }


        }

    }

    /// <summary>
    /// The board-level exchange used by Activate. The mode and stock checks report to chat, while
    /// the reputation check returns silently, and the challenge is advanced only after all three
    /// checks pass.
    /// </summary>
    private void Exchange()
    {

        string name = takesResource.GetCargoName();

        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
        {
            ChatManager.chatManager.AddMessage(name + " can only be exchanged on an expedition.", null, Color.red);
            return;
        }

        if (QuestManager.qm.resourceStockpile.resources[takesResource.CargoToIndex()] < takeAmount)
        {
            ChatManager.chatManager.AddMessage("Insufficient " + name + " to exchange.", null, Color.red);
            return;
        }

        if (reputationBlocker.activeSelf)
        {
            return;
        }

        // Challenge.none is skipped, so a board with no linked challenge advances nothing.
        if (completesChallenge != QuestManager.Challenge.none)
        {
            QuestManager.qm.AdvanceChallenge(completesChallenge, 1);
        }

        CargoParcel.CargoData takeResourceData = CargoParcel.allCargoDatas.cargoDatas[(int)takesResource];
        CargoParcel.CargoData giveResourceData = CargoParcel.allCargoDatas.cargoDatas[(int)givesResource];

        int amountToExchange = takeResourceData.goldValue * takeAmount;

        amountToExchange = amountToExchange / giveResourceData.goldValue;

        // Uses the same delta approach as TradeOffer.Exchange, sized to acquireableCargoCount.
        int[] cargoes = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

        cargoes[takesResource.CargoToIndex()] -= takeAmount;
        cargoes[givesResource.CargoToIndex()] += amountToExchange;

        QuestManager.qm.AddToStockpile(cargoes, 11);
    }
}
