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

		IEnumerator spawnChar (string str, int charID){
			
			director.MainCamera.enabled = true;
			spawnCount++;

			CharBase core = bok (str, charID);
			
			core.ajz = true;
			core.aep.position = Vector3.zero;
			GameUtil.bwp (core.aep.gameObject, 17);
			
			yield return new WaitForEndOfFrame ();
			core.apz ();

			spawnCount--;
			if (spawnCount == 0){
				director.MainCamera.enabled = false;
			}

		}
		
		public IEnumerator waitHPDeath (CharBase cb){
			yield return new WaitForSeconds(0.15f);
			if (cb.aiv <= 0){
				boe();
			}
		}
		
		public IEnumerator waitEPDeath (CharBase cb){
			yield return new WaitForSeconds(0.15f);
			if (cb.afz == 0){
				boe();
			}
		}
		
		public IEnumerator waitEPRecover (CharBase cb, float p){
			yield return new WaitForSeconds(0.15f);
			if (Mathf.Abs(cb.aiv - p) > 0.1f){
				boe();
			}
		}
		
		public IEnumerator waitAPDeath (CharBase cb){
			yield return new WaitForSeconds(0.15f);
			if (!cb.aqc()){
				boe();
			}
		}
		
		public IEnumerator waitRemoveHitBox (float a, CharBase cb){
			yield return new WaitForSeconds(a);
			cb.ajz = false;
		}

		public IEnumerator waitDialogClosing(){
			yield return new WaitForSeconds(0.15f);
			if (director.IsDialogClosing){
				boe();
			}
		}

		public IEnumerator waitThenEnd(float a){
			yield return new WaitForSeconds(a);
			boe();
		}

		public IEnumerator taskDisconnectCopyControl(){
			yield return director.Owner.StartCoroutine (director.wl ());
			boe();
		}
	}
}
