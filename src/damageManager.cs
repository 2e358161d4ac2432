/*
 * Resolves damage to ship parts and players. Explosion finds parts inside a box around the blast
 * and checks line of sight to each part's bounding-box corners. It reduces each part's damage for
 * armor and sends parts and players their damage over network commands. DamagePart,
 * instantKillPart, damageEffects and shadePart change a part's hp and shading. The neighbor and
 * chunk methods walk the part graph through props.neighbors, using shipPart.alive as a visited
 * flag, which ReconcileManyOrphansFast restores before it returns. DestroyShip tears down a ship
 * on the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class damageManager
{
	/// <summary>
	/// Layer mask that Explosion passes to Physics.OverlapBox.
	/// </summary>
	public const int defaultDamageMask = 1074399489;

	public const int defaultDamageMaskNoPlayer = 1074268417;

	public const int defaultVsibilityMask = 1074266369;

	/// <summary>
	/// Added to the defender's power in GetDamageMultiplier, so the multiplier stays at 100 until
	/// the attacker's power exceeds the defender's by more than this.
	/// </summary>
	private const int scalingStartDifference = 10000;

	/// <summary>
	/// Lerp weight in GetDamageMultiplier: how much of the clamped power ratio shows in the result.
	/// </summary>
	private const float reductionStrength = 0.75f;

	/// <summary>
	/// Lower clamp on the defender/attacker ratio, which puts the smallest multiplier at about 49.
	/// </summary>
	private const float maxRelativePower = 0.33f;

	/// <summary>
	/// OverlapBox takes half extents, so the query is a cube of side 2 * blastRadius rather than a
	/// sphere. A part is hit only if at least one of its collider's bounding corners has a clear
	/// linecast from the blast. Players are found without a sight check. The returned part is the
	/// last one enumerated from the hash set, or null if none was damaged.
	/// </summary>
	public static shipPart Explosion(Vector3 position, float blastRadius, int damage, int armorPenetration, bool hitPlayers = false)
	{
		shipPart result = null;
		if (blastRadius > 0f)
		{
			HashSet<shipPart> hitParts = new HashSet<shipPart>();
			HashSet<GameObject> hitPlayerObjects = new HashSet<GameObject>();
			Collider[] colliders = Physics.OverlapBox(position, blastRadius * Vector3.one, Quaternion.identity, defaultDamageMask);
			int blastResistCount = 0;
			foreach (Collider collider in colliders)
			{
				GameObject hitObject = collider.gameObject;
				if (hitObject.GetComponent<subPart>() != null)
				{
					hitObject = hitObject.GetComponent<subPart>().rootPart;
				}
				shipPart part = hitObject.GetComponent<shipPart>();
				if (part && part.alive)
				{
					// The first visible corner ends the loop, so each collider is counted at most
					// once.
					foreach (Vector3 corner in damageManager.FindBoundCorners(collider.bounds))
					{
						if (!Physics.Linecast(position, corner, 655617))
						{
							// Several colliders, such as the subParts of one part, can map to the
							// same shipPart; only the first one counts toward blastResistCount.
							if (!hitParts.Add(part))
							{
								break;
							}
							if (!part.props.blastResist)
							{
								break;
							}
							blastResistCount++;
							break;
						}
					}
				}
				if (hitPlayers && hitObject.transform.root.GetComponent<playerHP>() != null)
				{
					hitPlayerObjects.Add(hitObject.transform.root.gameObject);
				}
			}
			bool hasLocalPlayer = playercontrol.localPC != null;
			foreach (shipPart hitPart in hitParts)
			{
				if (hitPart)
				{
					result = hitPart;
					// blastResist parts share the blast: with 3 of them hit, each takes a third of
					// the reduced damage. blastResistCount is at least 1 whenever a blastResist
					// part is in the set, so the divisor is never zero.
					int partDamage = damageManager.ApplyDamageReduction(damage, armorPenetration, hitPart.props.damageReductionPercent, hitPart.props.blastResist ? blastResistCount : 1);
					// With a local player the damage goes through its command object; without one
					// it goes through the shared server commands.
					if (hasLocalPlayer)
					{
						playercontrol.localPC.cmds.auxiliaryCommands.CmdDamageStandalonePart(hitPart.GetDamageMessage(partDamage));
					}
					else
					{
						commands.cmds.DamagePart(hitPart, partDamage);
					}
				}
			}
			foreach (GameObject playerObject in hitPlayerObjects)
			{
				if (hasLocalPlayer)
				{
					// Player damage skips armor reduction. hp is lowered locally before the
					// network call.
					playerObject.GetComponent<playerHP>().hp -= damage;
					playercontrol.localPC.cmds.auxiliaryCommands.CmdSendPlayerDamage(damage, playerObject);
				}
				else
				{
					playerObject.GetComponent<playerHP>().hp -= damage;
					commands.cmds.RpcServerDamagePlayer(damage, playerObject);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Same as the first overload, except that colliders whose shipPart equals dontHit are skipped,
	/// both for part damage and for the player check.
	/// </summary>
	public static shipPart Explosion(Vector3 position, float blastRadius, int damage, int armorPenetration, bool hitPlayers = false, shipPart dontHit = null)
	{
		shipPart result = null;
		if (blastRadius > 0f)
		{
			HashSet<shipPart> hitParts = new HashSet<shipPart>();
			HashSet<GameObject> hitPlayerObjects = new HashSet<GameObject>();
			Collider[] colliders = Physics.OverlapBox(position, blastRadius * Vector3.one, Quaternion.identity, defaultDamageMask);
			int blastResistCount = 0;
			foreach (Collider collider in colliders)
			{
				GameObject hitObject = collider.gameObject;
				if (hitObject.GetComponent<subPart>() != null)
				{
					hitObject = hitObject.GetComponent<subPart>().rootPart;
				}
				shipPart part = hitObject.GetComponent<shipPart>();
				if (part != dontHit)
				{
					if (part && part.alive)
					{
						foreach (Vector3 corner in damageManager.FindBoundCorners(collider.bounds))
						{
							if (!Physics.Linecast(position, corner, 655617))
							{
								if (!hitParts.Add(part))
								{
									break;
								}
								if (!part.props.blastResist)
								{
									break;
								}
								blastResistCount++;
								break;
							}
						}
					}
					if (hitPlayers && hitObject.transform.root.GetComponent<playerHP>() != null)
					{
						hitPlayerObjects.Add(hitObject.transform.root.gameObject);
					}
				}
			}
			bool hasLocalPlayer = playercontrol.localPC != null;
			foreach (shipPart hitPart in hitParts)
			{
				if (hitPart)
				{
					result = hitPart;
					int partDamage = damageManager.ApplyDamageReduction(damage, armorPenetration, hitPart.props.damageReductionPercent, hitPart.props.blastResist ? blastResistCount : 1);
					if (hasLocalPlayer)
					{
						playercontrol.localPC.cmds.auxiliaryCommands.CmdDamageStandalonePart(hitPart.GetDamageMessage(partDamage));
					}
					else
					{
						commands.cmds.DamagePart(hitPart, partDamage);
					}
				}
			}
			foreach (GameObject playerObject in hitPlayerObjects)
			{
				if (hasLocalPlayer)
				{
					playerObject.GetComponent<playerHP>().hp -= damage;
					playercontrol.localPC.cmds.auxiliaryCommands.CmdSendPlayerDamage(damage, playerObject);
				}
				else
				{
					playerObject.GetComponent<playerHP>().hp -= damage;
					commands.cmds.RpcServerDamagePlayer(damage, playerObject);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Returns all eight corners of the box. Index 0 is min and index 1 is max; the other six mix
	/// their components. For min (0,0,0) and max (1,2,3), index 2 is (0,0,3) and index 7 is
	/// (1,2,0).
	/// </summary>
	public static Vector3[] FindBoundCorners(Bounds boundingBox)
	{
		Vector3[] array = new Vector3[]
		{
			boundingBox.min,
			boundingBox.max,
			default(Vector3),
			default(Vector3),
			default(Vector3),
			default(Vector3),
			default(Vector3),
			default(Vector3)
		};
		array[2] = new Vector3(array[0].x, array[0].y, array[1].z);
		array[3] = new Vector3(array[0].x, array[1].y, array[0].z);
		array[4] = new Vector3(array[1].x, array[0].y, array[0].z);
		array[5] = new Vector3(array[0].x, array[1].y, array[1].z);
		array[6] = new Vector3(array[1].x, array[0].y, array[1].z);
		array[7] = new Vector3(array[1].x, array[1].y, array[0].z);
		return array;
	}

	/// <summary>
	/// Returns the target's own shipPart, or else the shipPart on its subPart's rootPart, or null
	/// if it has neither.
	/// </summary>
	public static shipPart GetRootPart(Component target)
	{
		shipPart part;
		subPart sub;
		if (!target.TryGetComponent<shipPart>(out part) && target.TryGetComponent<subPart>(out sub))
		{
			part = sub.rootPart.GetComponent<shipPart>();
		}
		return part;
	}

	public static shipPart GetRootPart(GameObject target)
	{
		shipPart part;
		subPart sub;
		if (!target.TryGetComponent<shipPart>(out part) && target.TryGetComponent<subPart>(out sub))
		{
			part = sub.rootPart.GetComponent<shipPart>();
		}
		return part;
	}

	/// <summary>
	/// critical is taken from the subPart, so it is false whenever the target carries its own
	/// shipPart.
	/// </summary>
	public static shipPart GetRootPart(GameObject target, out bool critical)
	{
		critical = false;
		shipPart part;
		subPart sub;
		if (!target.TryGetComponent<shipPart>(out part) && target.TryGetComponent<subPart>(out sub))
		{
			part = sub.rootPart.GetComponent<shipPart>();
			critical = sub.critical;
		}
		return part;
	}

	/// <summary>
	/// Needs playercontrol.localPC to be set. A part takes damage reduced by its armor, with no
	/// split. A player takes the raw damage. With ai set, the command goes through
	/// auxiliaryCommands and a player's hp is also lowered locally; without ai only the command is
	/// sent.
	/// </summary>
	public static void ClientDamage(Transform target, int damage, int armorPentration, bool ai = false)
	{
		shipPart part = target.GetComponent<shipPart>();
		if (!part)
		{
			subPart sub = target.GetComponent<subPart>();
			if (sub)
			{
				part = sub.rootPart.GetComponent<shipPart>();
			}
		}
		playerHP player = target.root.GetComponent<playerHP>();
		if (part)
		{
			damage = damageManager.ApplyDamageReduction(damage, armorPentration, part.props.damageReductionPercent, 1);
			shipPart.DamageMessage damageMessage = part.GetDamageMessage(damage);
			if (ai)
			{
				playercontrol.localPC.cmds.auxiliaryCommands.CmdDamageStandalonePartNoGrief(damageMessage);
				return;
			}
			playercontrol.localPC.cmds.CmdDamageStandalonePartNoGrief(damageMessage);
			return;
		}
		else
		{
			if (!player)
			{
				return;
			}
			if (ai)
			{
				player.hp -= damage;
				playercontrol.localPC.cmds.auxiliaryCommands.CmdSendPlayerDamage(damage, player.gameObject);
				return;
			}
			playercontrol.localPC.cmds.CmdSendPlayerDamage(damage, player.gameObject);
			return;
		}
	}

	/// <summary>
	/// Marks part dead during the scan so it is not treated as alive. With mod set, every listed
	/// neighbor, alive or not, is also marked dead and part stays dead. Without mod, part is set
	/// alive again even if it was dead before the call.
	/// </summary>
	public static List<shipPart> findNeighborsInBattle(shipPart part, bool mod)
	{
		List<shipPart> neighbors = new List<shipPart>();
		part.alive = false;
		foreach (int index in part.props.neighbors)
		{
			if (part.sProps.parts[index].alive)
			{
				neighbors.Add(part.sProps.parts[index]);
			}
			if (mod)
			{
				part.sProps.parts[index].alive = false;
			}
		}
		if (!mod)
		{
			part.alive = true;
		}
		return neighbors;
	}

	/// <summary>
	/// Marks each neighbor it returns as dead, so a later call on another part won't return it
	/// again; generateChunk relies on this as its visited flag.
	/// </summary>
	public static List<shipPart> findNeighborsInBattleDestructive(shipPart part)
	{
		List<shipPart> neighbors = new List<shipPart>();
		foreach (int index in part.props.neighbors)
		{
			if (part.sProps.parts[index].alive)
			{
				neighbors.Add(part.sProps.parts[index]);
				part.sProps.parts[index].alive = false;
			}
		}
		return neighbors;
	}

	public static List<shipPart> findNeighborsInBattle(shipPart part)
	{
		List<shipPart> neighbors = new List<shipPart>();
		foreach (int index in part.props.neighbors)
		{
			if (part.sProps.parts[index].alive)
			{
				neighbors.Add(part.sProps.parts[index]);
			}
		}
		return neighbors;
	}

	public static List<shipPart> reconcileOrphans(shipPart removeCube)
	{
		return damageManager.ReconcileManyOrphansFast(new List<shipPart>
		{
			removeCube
		});
	}

	/// <summary>
	/// All removeCubes must belong to the ship of the first one, and the list must not be empty.
	/// Each alive neighbor of a removed part seeds a breadth-first flood fill. If the removal
	/// splits the ship into two or more chunks, every chunk except the largest is appended to
	/// removeCubes, which is changed in place and returned.
	/// </summary>
	public static List<shipPart> ReconcileManyOrphansFast(List<shipPart> removeCubes)
	{
		List<List<shipPart>> chunks = new List<List<shipPart>>();
		List<shipPart> chunk = new List<shipPart>();
		List<shipPart> startParts = new List<shipPart>();
		shipPart[] parts = removeCubes[0].sm.sProps.parts;
		foreach (shipPart removeCube in removeCubes)
		{
			removeCube.alive = false;
			foreach (int index in removeCube.props.neighbors)
			{
				shipPart neighbor = parts[index];
				if (neighbor.alive)
				{
					startParts.Add(neighbor);
				}
			}
		}
		int chunkCount = 0;
		foreach (shipPart startPart in startParts)
		{
			// A seed already reached by an earlier fill is dead here, so each connected chunk is
			// filled only once.
			if (startPart.alive)
			{
				chunk = new List<shipPart>();
				List<shipPart> frontier = new List<shipPart>
				{
					startPart
				};
				List<shipPart> nextFrontier = new List<shipPart>();
				startPart.alive = false;
				bool growing = true;
				// The loop ends on the pass whose frontier is empty, because only a non-empty
				// frontier sets growing.
				while (growing)
				{
					growing = false;
					foreach (shipPart current in frontier)
					{
						chunk.Add(current);
						growing = true;
						foreach (int index in current.props.neighbors)
						{
							shipPart neighbor = parts[index];
							if (neighbor.alive)
							{
								neighbor.alive = false;
								nextFrontier.Add(neighbor);
							}
						}
					}
					frontier = new List<shipPart>(nextFrontier);
					nextFrontier.Clear();
				}
				chunks.Add(chunk);
				chunkCount++;
			}
		}
		// Removed parts, and then every chunk part, are set alive again, so the alive flags end as
		// they started.
		foreach (shipPart removeCube in removeCubes)
		{
			removeCube.alive = true;
		}
		// Zero or one chunk means nothing was cut off, and removeCubes is returned unchanged.
		if (chunkCount < 2)
		{
			foreach (List<shipPart> foundChunk in chunks)
			{
				foreach (shipPart part in foundChunk)
				{
					part.alive = true;
				}
			}
			return removeCubes;
		}
		int largestSize = 0;
		bool hasLargest = false;
		foreach (List<shipPart> foundChunk in chunks)
		{
			int size = 0;
			foreach (shipPart part in foundChunk)
			{
				part.alive = true;
				size++;
			}
			// The comparison is strict, so on a tie the earlier chunk is kept. With chunks of 5, 8
			// and 8, the first 8 is kept, and the 5 and the second 8 are appended.
			if (size > largestSize)
			{
				if (hasLargest)
				{
					removeCubes.AddRange(chunk);
				}
				largestSize = size;
				chunk = foundChunk;
				hasLargest = true;
			}
			else
			{
				removeCubes.AddRange(foundChunk);
			}
		}
		return removeCubes;
	}

	public static List<shipPart> reconcileManyOrphans(List<shipPart> removeCubes)
	{
		return damageManager.ReconcileManyOrphansFast(removeCubes);
	}

	/// <summary>
	/// Returns every part except those in the largest chunk. Because of &gt;=, a tie keeps the
	/// later chunk: with sizes 3, 7 and 7, the result holds the 3 and the first 7. An empty list
	/// gives an empty result.
	/// </summary>
	public static List<shipPart> paintSmallerChunks(List<List<shipPart>> chunks)
	{
		List<shipPart> result = new List<shipPart>();
		int largestSize = 0;
		int largestIndex = -1;
		int index = 0;
		foreach (List<shipPart> chunk in chunks)
		{
			int size = chunk.Count;
			if (size >= largestSize)
			{
				if (largestIndex > -1)
				{
					result.AddRange(chunks[largestIndex]);
				}
				largestSize = size;
				largestIndex = index;
			}
			else
			{
				result.AddRange(chunk);
			}
			index++;
		}
		return result;
	}

	/// <summary>
	/// Keeps the low 16 bits, sign-extended by the arithmetic right shift: 0x00010005 gives 5, and
	/// low bits 0xFFFF give -1.
	/// </summary>
	public static int GetDamageFromHash(int damage)
	{
		return damage << 16 >> 16;
	}

	/// <summary>
	/// Runs only on the server. The bounty fields are cleared before the cleanedUp check, so a
	/// repeat call can still clear them but won't tear the ship down twice. The ship is deactivated
	/// at once and its GameObject destroyed 5 seconds later.
	/// </summary>
	public static void DestroyShip(shipManager ship, bool clearBounty)
	{
		if (!ship.isServer)
		{
			Debug.Log("destroy called on client");
			return;
		}
		if (clearBounty)
		{
			ship.despawned = true;
			ship.bounty = 0;
			ship.skullBounty = false;
		}
		if (ship.cleanedUp)
		{
			return;
		}
		ship.DestroyCargoOnShip(false, true);
		ship.CleanUpProcedures();
		ship.gameObject.SetActive(false);
		ship.RpcDestroyShip();
		UnityEngine.Object.Destroy(ship.gameObject, 5f);
	}

	/// <summary>
	/// Damage effects run with the part's previous hp as the damage, and only when setting hp to 0
	/// changed the value.
	/// </summary>
	public static void instantKillPart(shipPart part)
	{
		part.gameObject.SetActive(false);
		part.disablePart.Invoke();
		int hp = part.hp;
		part.hp = 0;
		if (part.hp != hp)
		{
			damageManager.damageEffects(part, hp);
		}
	}

	/// <summary>
	/// hp is clamped to [0, maxHp], so negative damage heals up to maxHp. On a lethal hit hp is
	/// already 0 when instantKillPart reads it, so its damage effects are skipped.
	/// </summary>
	public static void DamagePart(shipPart target, int damage)
	{
		target.hp = Mathf.Clamp(target.hp - damage, 0, target.props.maxHp);
		if (target.hp > 0)
		{
			damageManager.damageEffects(target, damage);
			return;
		}
		damageManager.instantKillPart(target);
	}

	public static void damageEffects(shipPart target, int damage)
	{
		target.ExecuteDamageEffects(damage);
		damageManager.shadePart(target);
	}

	/// <summary>
	/// Negative penetration adds to the reduction; positive penetration scales it down by that
	/// percent. All arithmetic is integer. Example: damage 200, penetration 50, reduction 40 gives
	/// 40*50/100 = 20, so 200*80/100 = 160. Penetration -10 gives 50, so 100. Reductions above 100
	/// go negative and are floored to 0.
	/// </summary>
	public static int ApplyDamageReduction(int damage, int penetration, int damageReduction, int splitAcrossParts)
	{
		return Mathf.Max(damage * (100 - (damageReduction - Mathf.Min(penetration, 0)) * (100 - Mathf.Max(penetration, 0)) / 100) / 100 / splitAcrossParts, 0);
	}

	/// <summary>
	/// Example: attacker 30000, defender 5000 gives ratio 15000/30000 = 0.5, so lerp(1, 0.5, 0.75)
	/// = 0.625 and the result is 62. Any ratio of at least 1 gives 100. An attacker power of 0
	/// divides to infinity, which the clamp turns into 1.
	/// </summary>
	public static int GetDamageMultiplier(int attackerPower, int defenderPower)
	{
		float defender = defenderPower + scalingStartDifference;
		float attacker = attackerPower;
		return (int)(Mathf.Lerp(1f, Mathf.Clamp(defender / attacker, maxRelativePower, 1f), reductionStrength) * 100f);
	}

	/// <summary>
	/// Shades only live parts, and only when the part has no ship manager or its ship runs as a
	/// client.
	/// </summary>
	public static void shadePart(shipPart target)
	{
		if (target.hp > 0 && (!target.sm || target.sm.isClient))
		{
			float lightness = target.hpPercent();
			if (lightness < 1f)
			{
				// A damaged part is darkened a further 15%, so 50% hp shades at 0.425, while full
				// hp stays at 1.
				lightness *= 0.85f;
			}
			shipManager ship = target.sm;
			// This unbraced check guards the foreach that writes lightness into the y of the
			// ship's combined UV2 array, over each renderer's vertex range.
			if (ship)
			foreach (GroupableRend groupableRend in target.groupableRends)
			{
				for (int i = groupableRend.vStart; i < groupableRend.vEnd; i++)
				{
					ship.combineUV2[groupableRend.meshGroup][i].y = lightness;
				}
			}
			if (ship)
			{
				ship.doReshadeCombines = true;
			}
		}
	}

	/// <summary>
	/// Breadth-first walk from startCube for at most 1000 layers, using
	/// findNeighborsInBattleDestructive to mark parts as visited. Afterwards every collected part's
	/// alive flag is set to leaveAlive.
	/// </summary>
	public static List<shipPart> generateChunk(shipPart startCube, bool leaveAlive = true)
	{
		List<shipPart> found = new List<shipPart>();
		List<shipPart> chunk = new List<shipPart>();
		List<shipPart> frontier = new List<shipPart>
		{
			startCube
		};
		for (int i = 0; i < 1000; i++)
		{
			foreach (shipPart part in frontier)
			{
				found.AddRange(damageManager.findNeighborsInBattleDestructive(part));
			}
			chunk.AddRange(frontier);
			if (!found.Any<shipPart>())
			{
				break;
			}
			frontier.Clear();
			frontier.AddRange(found);
			foreach (shipPart part in found)
			{
				part.alive = false;
			}
			found.Clear();
		}
		foreach (shipPart part in chunk)
		{
			part.alive = leaveAlive;
		}
		return chunk;
	}

	public static int[] convertToPNums(shipPart[] parts)
	{
		int[] result = new int[parts.Length];
		for (int i = 0; i < parts.Length; i++)
		{
			result[i] = parts[i].partNum;
		}
		return result;
	}

	/// <summary>
	/// Looks up each number as an index into ship.parts; convertToPNums builds such a number array
	/// from partNum.
	/// </summary>
	public static shipPart[] convertToSP(shipProps ship, int[] pNums)
	{
		shipPart[] result = new shipPart[pNums.Length];
		for (int i = 0; i < pNums.Length; i++)
		{
			result[i] = ship.parts[pNums[i]];
		}
		return result;
	}

	public static readonly string shadeProperty = "_Lightness";

	/// <summary>
	/// Collects part numbers for one ship. AddPart does not check for duplicates.
	/// </summary>
	public class DamageGroup
	{
		public DamageGroup(shipManager ship)
		{
			this.ship = ship;
		}

		public void AddPart(shipPart p)
		{
			this.parts.Add((int)p.partNum);
		}

		public shipManager ship;

		public List<int> parts = new List<int>();
	}
}
