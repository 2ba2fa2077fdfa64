/*
 * Holds one part of a partial view class that keeps battle and rendering state and runs short
 * coroutines for the battle flow. spawnChar creates a character for one frame with the main camera
 * switched on, and keeps the camera on while any spawn is still pending. Each wait coroutine
 * pauses, checks one condition once, and calls Resume only if that condition holds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using App.Effects;

namespace App.Effects{
	public sealed partial class CharacterView : CanObfusFull {
		private BattleDirector director;
		private GameData gameData;
		private DialogHandlerCaller dialogHandler;
		private bool isReady;

		private Texture[] textures;
		private Material material;
        private TextMesh label;
		private Transform labelTransform;

		private int currentIndex;
		private UvGrid uvGrid = new UvGrid(4, 4);
		private string[][] texts;
		int primaryIndex;
		public static string[] Codes = new string[]{"P", "E", "DP"};
		const int MaxSlots = 3;
		public const int StateIdle = 0, StateActive = 1, StateDone = 2;
		private bool isPaused;
		private bool isWaiting;
		private bool isFinished;
		private int secondaryIndex;
		private Vector3[] positions = new Vector3[10];

		private int spawnCount;

		/// <summary>
		/// Overlapping calls share spawnCount, so only the last one to finish turns the camera off.
		/// For example, with two spawns running, the first removal leaves the count at 1 and the
		/// camera stays on.
		/// </summary>
		IEnumerator spawnChar (string str, int charID){
			
			director.MainCamera.enabled = true;
			spawnCount++;

			CharBase core = CreateCharacter (str, charID);
			
			core.frozen = true;
			core.aligned.position = Vector3.zero;
			GameUtil.SetLayer (core.aligned.gameObject, 17);
			
			// The character is removed after the current frame has finished rendering.
			yield return new WaitForEndOfFrame ();
			core.Remove ();

			spawnCount--;
			if (spawnCount == 0){
				director.MainCamera.enabled = false;
			}

		}
		
		public IEnumerator waitHPDeath (CharBase cb){
			// Each check below runs exactly once after 0.15 seconds. If the condition does not
			// hold then, Resume is not called and the coroutine does not try again.
			yield return new WaitForSeconds(0.15f);
			if (cb.hp <= 0){
				Resume();
			}
		}
		
		public IEnumerator waitEPDeath (CharBase cb){
			yield return new WaitForSeconds(0.15f);
			if (cb.state == 0){
				Resume();
			}
		}
		
		public IEnumerator waitEPRecover (CharBase cb, float p){
			yield return new WaitForSeconds(0.15f);
			// Resumes only once hp has moved more than 0.1 away from p. For example, with p = 50,
			// an hp of 50.05 does not resume, but 49.8 does.
			if (Mathf.Abs(cb.hp - p) > 0.1f){
				Resume();
			}
		}
		
		public IEnumerator waitAPDeath (CharBase cb){
			yield return new WaitForSeconds(0.15f);
			if (!cb.HasRunningAbility()){
				Resume();
			}
		}
		
		public IEnumerator waitRemoveHitBox (float a, CharBase cb){
			// Unfreezes the character after a seconds and does not call Resume.
			yield return new WaitForSeconds(a);
			cb.frozen = false;
		}

		public IEnumerator waitDialogClosing(){
			yield return new WaitForSeconds(0.15f);
			if (director.IsDialogClosing){
				Resume();
			}
		}

		public IEnumerator waitThenEnd(float a){
			yield return new WaitForSeconds(a);
			Resume();
		}

		public IEnumerator taskDisconnectCopyControl(){
			// Starts the idle wait on director.Owner and waits for it to finish before resuming.
			yield return director.Owner.StartCoroutine (director.WaitForIdleRoutine ());
			Resume();
		}
	}
}
