// The spider mech (PilotableSpider, a SubVehicle): a part of its own, the spider's bay (SubVehicleDock: a low pad), whose slave
// part is the spider docked on it (the bay takes its rigidbody while docked and gives it back when a rider undocks it), whose
// slave part in turn is the spider's cannon. The spider walks on SpiderBody and four SpiderLegs (IK: shoulder, elbow, hand, tip;
// a foothold ray down from beside each shoulder onto the parts below). E on it mounts (Activatable: Rideable.MountRequest; its
// note SubVehicle.GetNote); the rider's HUD gets its bars from the HUD's bar templates. No art: blank placeholders.
using System.Linq;
using UnityEngine;
using Events = UnityEditor.Events.UnityEventTools;

static partial class Scenes
{
    internal static partial class LW
    {
        public static void SpiderBay(SubVehicleDock dock, GameObject b, shipPart sp, cubeProps cp)
        {
            var pad = b.GetComponent<BoxCollider>(); // the bay's pad at the bottom of its cell, clear of the spider over it
            pad.center = new Vector3(0, -0.475f, 0); pad.size = new Vector3(1, 0.05f, 1);
            Fill(dock, "dockTransform");
            var go = Prefab("Spider", dock.dockTransform, typeof(Rigidbody), typeof(BoxCollider), typeof(shipPart), typeof(Activatable), typeof(SpiderBody), typeof(PilotableSpider));
            go.layer = 8; go.tag = ActivatableTag;
            go.GetComponent<BoxCollider>().size = new Vector3(0.5f, 0.8f, 0.5f);
            var rb = go.GetComponent<Rigidbody>(); rb.mass = 50; rb.drag = 2; rb.angularDrag = 5;
            var ps = go.GetComponent<PilotableSpider>();
            ps.sp = Slave(go, sp, cp); ps.rb = rb; ps.potentialDock = dock;
            Fill(ps, "animator", "bodyRollingTransform", "engineAudio", "impactAudio", "speedDial", "hpDial", "shipDistanceDial", "dockBox", "userAnchor", "bodyAnchor");
            var dockBox = go.transform.Find("dockBox"); dockBox.gameObject.layer = 2; dockBox.GetComponent<BoxCollider>().isTrigger = true; // the bay a dismounting rider docks it in: within a metre (not in the gaze)
            ps.userAnchor.localPosition = ps.bodyAnchor.localPosition = new Vector3(0, 1.1f, 0); // the rider sits over the body
            var a = ps.activatable = go.GetComponent<Activatable>();
            Events.AddVoidPersistentListener(On(a), ps.MountRequest);
            Events.AddVoidPersistentListener(Note(a), ps.GetNote);

            var body = go.GetComponent<SpiderBody>();
            Fill(body, "autopilotTarget", "autopilotLookTarget");
            body.legs = new[] { (-1, -1), (-1, 1), (1, -1), (1, 1) }.Select((c, i) => Leg(go.transform, i, c.Item1 * 0.3f, c.Item2 * 0.3f)).ToArray();
            foreach (var (f, v) in new (string, float)[] { ("targetHeight", 0.5f), ("heightAdjustmentSpeed", 0.05f), ("heightAdjustmentDamping", 1f), ("movementSpeed", 300f),
                ("spinSpeed", 3f), ("jumpForce", 300f) }) Set(body, f, v);
            Set(ps, "body", body);

            var gun = Prefab("Cannon", go.transform, typeof(AudioSource), typeof(shipPart), typeof(fixedCannon)).GetComponent<fixedCannon>();
            gun.transform.localPosition = new Vector3(0, 0.5f, 0); gun.transform.localRotation = Quaternion.Euler(0, 180, 0); // fires ahead
            gun.sp = Slave(gun.gameObject, ps.sp, cp);
            Gun(gun, 1, 2.5f, -0.6f);
            Set(gun, "authSourceComponent", ps); // fired by the rider
            Set(ps, "fc", gun);
            cp.numberOfParts = 3;
        }

        // A slave part of `master` with the bay's stats.
        static shipPart Slave(GameObject go, shipPart master, cubeProps cp)
        {
            var sp = go.GetComponent<shipPart>();
            sp.buildGO = cp.gameObject; sp.hp = (int)cp.maxHp;
            master.hasSlaves = true; master.slaves = new[] { sp };
            return sp;
        }

        // A leg at (x, z) off the body: its bones (0.35, 0.35 and a 0.1 foot), the foothold ray 1.5 m down from beside the shoulder,
        // where a lifted foot tucks in; it steps when its foot is left 35 degrees behind.
        static SpiderLeg Leg(Transform body, int i, float x, float z)
        {
            var leg = Prefab("Leg" + i, body, typeof(SpiderLeg)).GetComponent<SpiderLeg>();
            leg.transform.localPosition = new Vector3(x, 0, z);
            Fill(leg, "shoulder", "up", "otherUp", "target", "stepStartPosition", "retractPosition", "raycastOrigin"); // no step sound: one reads its ship's quality (SpiderLeg.cs:495), and a mech's legs are no ship part
            var elbow = Prefab("elbow", leg.transform.Find("shoulder")).transform; elbow.localPosition = new Vector3(0, 0, 0.35f);
            var hand = Prefab("hand", elbow).transform; hand.localPosition = new Vector3(0, 0, 0.35f);
            var tip = Prefab("tip", hand).transform; tip.localPosition = new Vector3(0, 0, 0.1f);
            Set(leg, "elbow", elbow); Set(leg, "hand", hand); Set(leg, "tip", tip);
            var ray = leg.transform.Find("raycastOrigin");
            ray.localPosition = new Vector3(x / 6, 0, z / 6); ray.localRotation = Quaternion.Euler(90, 0, 0); // forward: down
            Set(leg, "bodyNormal", ray);
            leg.transform.Find("retractPosition").localPosition = new Vector3(0, -0.3f, 0);
            foreach (var (f, v) in new (string, float)[] { ("handLength", 0.1f), ("raycastLength", 1.5f), ("maxBodyAngle", 35f) }) Set(leg, f, v);
            return leg;
        }

        // The HUD's bar templates a vehicle's rider gets copies of (UI_HUDManager.CreateHPBar, CreateScrapBar): label, bar, counter.
        public static void VehicleBars(UI_HUDManager hm)
        {
            foreach (var (field, name) in new[] { ("hpBarPrefab", "VehicleHP"), ("scrapBarPrefab", "VehicleBar") })
            {
                var bar = HpBar(name, hm);
                Set(bar, "label", Make("Label", bar.transform, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>());
                bar.gameObject.SetActive(false);
                Set(hm, field, bar.gameObject);
            }
        }

        // A bar on the HUD (UI_playerHP): the player's hit points, and the templates of a vehicle's bars.
        public static UI_playerHP HpBar(string name, UI_HUDManager hm)
        {
            var bar = Make(name, hm.allMenus[2].transform, typeof(RectTransform), typeof(UI_playerHP)).GetComponent<UI_playerHP>();
            bar.hpBar = Panel("Bar", bar.transform);
            bar.hpCounter = Text("Counter", bar.transform, "").gameObject;
            bar.damageOverlays = new GameObject[0]; bar.overlayThresholds = new int[0];
            return bar;
        }
    }
}
