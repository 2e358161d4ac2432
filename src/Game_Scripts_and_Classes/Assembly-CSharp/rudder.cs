/*
 * Sorts a rudder part by how it is mounted and adds it to its ship's shared rudder totals. Awake
 * hooks initProps onto the part's initialize delegate, and pairs disableSpecial with ReinstatePart
 * so the rudder is removed and re-added as the part dies and is rebuilt. initProps picks sideMode
 * 0, 1 or 2 from the rudder's axes and sets the sign multipliers upMod and turnMod.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

public class rudder : MonoBehaviour {
	public GameObject rudd;
	public float effectiveness = 1f;
	public int upMod;
	public Animator a;
	public int turnHash;
	public float bGain;
	public int draw;
	public float force;
	public float angularForce;
	public int backMod;
	public int turnMod;
	public int sideMode;
	public Vector3 ruddUp, ruddFor;
	public shipPart partData;
	public float turnTime;
	public Vector3 localThrustPosition;
	public Vector3 shipLocalRudderPlane;

	void Awake(){
		partData = GetComponent<shipPart> ();
		turnHash = Animator.StringToHash ("Turn");
		partData.initialize += initProps;
		partData.SubscribeDisableRebuild (disableSpecial, ReinstatePart);
	}

	void GetPressureDraw(ref int draw){
		// The parameter shadows the field, so this.draw is the rudder's own cost. It is added only
		// while turnTime is nonzero.
		draw += turnTime != 0 ? this.draw : 0;
	}

	void Start () {
		if (!playercontrol.localPC && CellManager.cellManager) {
			Destroy (a);
		}
	}

	public void initProps(){
		var sm = partData.sm;
		var sp = sm.sProps;
		sm.SubscribeDraw (GetPressureDraw);
		Vector3 upMe = transform.TransformDirection (ruddUp);
		// This is the rounded world-space y of the up axis: 1 when upright, -1 when inverted, 0
		// when lying sideways.
		upMod = Mathf.RoundToInt(upMe.y);
		var localPos = transform.localPosition;
		localThrustPosition = transform.localRotation * partData.props.thrustOff + localPos;
		shipLocalRudderPlane = sm.transform.InverseTransformDirection (rudd.transform.right);
		if (localPos.z > 0) {
			backMod = 1;
		}
		// Mode 0 needs the up axis mostly along ship y and the forward axis mostly along ship z. A
		// rudder that matches no mode is not added to vRudders here.
		if (Mathf.Abs(sm.transform.InverseTransformDirection(upMe).y) > 0.5f 
			&& Mathf.Abs(sm.transform.InverseTransformDirection (transform.TransformDirection (ruddFor)).z) > 0.5f) {
			sideMode = 0;
			sp.vRudders.Add (this);
			if (draw > 0) {
				sp.poweredRudders++;
			}
			Vector3 flatThrusterPos = sm.transform.InverseTransformPoint (transform.TransformPoint(partData.props.thrustOff));
			// The lever arm is the thrust point's ship-space z; for example, force 10 at z = -3
			// adds 30.
			sp.rudderTorque += force * Mathf.Abs (flatThrusterPos.z);
			// The four branches plus the flip below come out as turnMod = upMod when z <= 0 and
			// -upMod when z > 0. For example, z > 0 and y < 0 first gives upMod, then flips to
			// -upMod.
			if (localPos.z > 0 && localPos.y < 0) {
				turnMod = upMod;
			} else if (localPos.z <= 0 && localPos.y >= 0) {
				turnMod = upMod;
			} else if (localPos.z <= 0 && localPos.y < 0) {
				turnMod = -1 * upMod;
			} else if (localPos.z > 0 && localPos.y >= 0) {
				turnMod = -1 * upMod;
			}
			if (localPos.y < 0) {
				turnMod *= -1;
			}
		} else if (Mathf.Abs(Vector3.Dot(transform.TransformDirection(ruddUp), transform.root.right)) > 0.9f) {
			sp.vRudders.Add (this);
			if (draw > 0) {
				sp.poweredRudders++;
			}			
			sideMode = 1;
			Vector3 flatThrusterPos = sm.transform.InverseTransformPoint (transform.TransformPoint(partData.props.thrustOff));
			sp.rudderTorque += force * Mathf.Abs (flatThrusterPos.x);
			if (Mathf.Abs(Vector3.Dot(transform.forward, transform.root.up)) > 0.9f) {
				upMod = -1;
			} else {
				upMod = 1;
			}
			// turnMod is -1 only for a rudder at negative x whose up axis points along root right
			// when above y = 0, or along root left when at or below it.
			if (localPos.y > 0) {
				if (localPos.x < 0 & Vector3.Dot(transform.TransformDirection(ruddUp), transform.root.right) > 0.9f) {
					turnMod = -1;
				} else {
					turnMod = 1;
					}
			} else {
				if (localPos.x < 0 & Vector3.Dot(transform.TransformDirection(ruddUp), -transform.root.right) > 0.9f) {
					turnMod = -1;
				} else {
					turnMod = 1;
				}
			}
		}
		else if(Mathf.Abs(Vector3.Dot(transform.TransformDirection(ruddUp), transform.root.forward)) > 0.9f){
			sideMode = 2;
			sp.vRudders.Add (this);
			if (draw > 0) {
				sp.poweredRudders++;
			}
		}
	
	}

	/// <summary>
	/// Mirrors ReinstatePart so that poweredRudders stays balanced across disable and rebuild
	/// cycles.
	/// </summary>
	void disableSpecial(){
		var sm = partData.sm;
		sm.UnsubscribeDraw (GetPressureDraw);
		shipProps sp = sm.sProps;
		sp.vRudders.Remove (this);
		if (draw > 0) {
			sp.poweredRudders--;
		}
	}

	void ReinstatePart(){
		var sm = partData.sm;
		sm.SubscribeDraw (GetPressureDraw);
		shipProps sp = sm.sProps;
		sp.vRudders.Add (this);
		if (draw > 0) {
			sp.poweredRudders++;
		}
	}
}
