/*
 * Makes a transform's local scale pulse around a captured base scale for a set time. The static
 * helpers find the Puncher on a transform, or on a skinned mesh's first bone, and then start,
 * stop, or re-capture the base scale.
 */
using UnityEngine;

public class Puncher : MonoBehaviour, CanObfusMethod {
	public float elapsed;
	public float duration;
	public float xMag, yMag,zMag;
	
	Transform myTransform;
	Vector3 orgScale;
	
	void Start () {
		myTransform = this.transform;
		updateOrgScale ();
		// The scale at Start becomes the base that every punch offsets from and returns to.
		enabled = false;
	}
	
	void Update () {
		elapsed += Time.deltaTime;
		if (elapsed > duration) {
			// When time runs out, the exact base scale is restored so no leftover offset remains.
			myTransform.localScale = orgScale;
			enabled = false;
			return;
		}
		
		float value = iTween.punch (1.0f, elapsed / duration);
		// Each axis is the base plus the shared punch curve value times that axis's magnitude, so
		// an axis with magnitude 0 keeps its base scale.
		myTransform.localScale = new Vector3 (orgScale.x + value * xMag,
		                                       orgScale.y + value * yMag,
		                                       orgScale.z + value * zMag);
	}
	
	void updateOrgScale () {
		orgScale = myTransform.localScale;
	}
	
	/// <summary>
	/// Does not re-capture the base scale. If the scale was changed elsewhere since the last
	/// capture, that change is overwritten when the punch ends.
	/// </summary>
	public void StartPunch (float x, float y, float z, float t){
		elapsed = 0f;
		xMag = x;
		yMag = y;
		zMag = z;
		duration = t;
		enabled = true;
	}
	
	public static void CaptureScale (SkinnedMeshRenderer skin){
		// For skinned meshes, the Puncher is expected on the first bone in the skin's bone list.
		Puncher doll = skin.bones [0].GetComponent<Puncher> ();
		doll.updateOrgScale ();
	}
	
	public static void CaptureScale (Transform t){
		Puncher doll = t.GetComponent<Puncher> ();
		doll.updateOrgScale ();
	}
	
	public static void Punch (SkinnedMeshRenderer skin, float x,float y, float z, float t, bool isUpdateOrg = false){
		Puncher doll = skin.bones[0].GetComponent<Puncher> ();
		// Pass isUpdateOrg as true when the scale was changed elsewhere, so the punch pulses
		// around the current scale.
		if (isUpdateOrg) doll.updateOrgScale ();
		doll.StartPunch (x, y, z, t);
	}
	
	public static void Punch (Transform t, float x,float y, float z, float time, bool isUpdateOrg = false){
		Puncher doll = t.GetComponent<Puncher> ();
		if (isUpdateOrg) doll.updateOrgScale ();
		doll.StartPunch (x, y, z, time);
	}
	
	public static void StopPunch (SkinnedMeshRenderer skin){
		Puncher doll = skin.bones [0].GetComponent<Puncher> ();
		// Stopping only disables the component and does not restore the base scale, so the last
		// punched scale is kept.
		doll.enabled = false;
	}
	
	public static void StopPunch (Transform t){
		Puncher doll = t.GetComponent<Puncher> ();
		doll.enabled = false;
	}
}
