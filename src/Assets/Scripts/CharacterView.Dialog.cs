using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using App.Effects;

namespace App.Effects{
	// A battle's dialog script is the text file Resources/dialog/<name>: a header line, then rows of
	// who (one of Codes: P the hero, E the other side, DP the hero's deputy), face (cell of the speaker's
	// 4x4 portrait sheet), text, task and the task's arguments. A row with a text shows it in the dialog
	// frame until a tap, then its task runs. A wait closes the frame and holds the script until Resume().
	public sealed partial class CharacterView {
		public const string TutorialDialog = "tutor/Battle";
		private const string DialogPathPrefix = "dialog/";
		private const string FacePathPrefix = "dialog/face/";
		private const int ColumnWho = 0, ColumnFace = 1, ColumnText = 2, ColumnTask = 3, ColumnArg = 4;

		private static Dictionary<string, Texture> portraits = new Dictionary<string, Texture>();
		/// <summary>
		/// Idle, Active (the frame is up), or Done once the script has ended.
		/// </summary>
		private int state = StateIdle;

		public CharacterView (BattleDirector a){
			director = a;
			dialogHandler = a;
			gameData = GameData.GetInstance();
			// GameObject.Find returns null when there is no DialogFrame, so this throws. The frame
			// also needs "portrait" and "text" children.
			Transform frame = GameObject.Find("DialogFrame").transform;
			material = frame.Find("portrait").renderer.material;
			labelTransform = frame.Find("text");
			label = labelTransform.GetComponent<TextMesh>();
			textures = new Texture[MaxSlots];
			for (int i = 0; i < MaxSlots; i++){
				// Slot i holds the portrait for Codes[i]. SetSpeaker replaces slot 1 (E).
				textures[i] = Portrait(Codes[i]);
			}
		}

		// true while the script waits for a task (a death, a move, some time) to end
		public bool IsPaused {
			get { return isPaused; }
		}

		// loads a portrait (a boss's) before its dialog shows it
		public static void Preload (string id){
			Portrait(id);
		}

		private static Texture Portrait (string id){
			Texture texture;
			// A null entry (a portrait that failed to load) is tried again on the next call.
			if (!portraits.TryGetValue(id, out texture) || texture == null){
				texture = Resources.Load(FacePathPrefix + id) as Texture;
				portraits[id] = texture;
			}
			return texture;
		}

		// the stage's speaker: its dialog opens as soon as the stage's fight is on
		public void SetSpeaker (string speaker){
			textures[1] = Portrait(speaker);
			Load(speaker);
			director.Owner.StartCoroutine(waitFight());
		}

		public void Begin (string name){
			Load(name);
			Next();
		}

		private void Load (string name){
			TextAsset asset = Resources.Load(DialogPathPrefix + name) as TextAsset;
			texts = GameUtil.GetParseCSV(asset.text, 1, true);
			currentIndex = 0;
			isPaused = false;
			isWaiting = false;
			isFinished = false;
			isReady = true;
		}

		// shows the line at currentIndex (the frame calls it as it opens)
		public void Show (){
			string[] row = texts[currentIndex];
			material.mainTexture = textures[primaryIndex];
			material.mainTextureOffset = uvGrid.GetCoord(Number(row, ColumnFace));
			label.text = row[ColumnText];
		}

		// holds the script: the frame goes away while the row's task runs, until Resume()
		public void Pause (){
			Close();
			isPaused = true;
			// Records the row that paused. waitUntil stops once this changes.
			secondaryIndex = currentIndex;
		}

		// the task the script waited for is over: on to the next row
		public void Resume (){
			// Calling Resume when not paused does nothing, so a second call cannot skip a row.
			if (!isPaused){
				return;
			}
			isPaused = false;
			currentIndex++;
			Next();
		}

		// runs the rows from currentIndex up to the next line to read or the next wait
		private void Next (){
			while (currentIndex < texts.Length){
				string[] row = texts[currentIndex];
				// isWaiting means this row's text was already shown. On the pass after the tap,
				// its task runs instead of the text being shown again.
				if (!isWaiting && Cell(row, ColumnText).Length > 0){
					Say(row);
					return;
				}
				isWaiting = false;
				if (RunTask(row)){
					return;
				}
				currentIndex++;
			}
			Close();
			isFinished = true;
			state = StateDone;
		}

		private void Say (string[] row){
			primaryIndex = System.Array.IndexOf(Codes, row[ColumnWho]);
			isWaiting = true;
			// If the frame is already up, the line changes in place. Otherwise open() waits for
			// any earlier dialog, and the frame shows the line as it opens.
			if (state == StateActive){
				Show();
			}else{
				state = StateActive;
				// The speaker at index 1 (E) uses the upper frame.
				director.Owner.StartCoroutine(open(primaryIndex == 1));
			}
			director.Owner.StartCoroutine(waitTap());
		}

		private void Close (){
			// dialogEnded fires only when the frame was up, so a repeated Close does nothing.
			if (state == StateActive){
				state = StateIdle;
				dialogHandler.dialogEnded();
			}
		}

		// true when the script waits for Resume()
		private bool RunTask (string[] row){
			string task = Cell(row, ColumnTask);
			switch (task){
			case "":
				return false;
			case "spawnChar":
				director.Owner.StartCoroutine(spawnChar(Cell(row, ColumnArg), Number(row, ColumnArg + 1)));
				return false;
			case "waitRemoveHitBox":
				director.Owner.StartCoroutine(waitRemoveHitBox(Seconds(row), Find(Cell(row, ColumnArg + 1), Number(row, ColumnArg + 2))));
				return false;
			case "waitThenEnd":
				Pause();
				director.Owner.StartCoroutine(waitThenEnd(Seconds(row)));
				return true;
			case "taskDisconnectCopyControl":
				Pause();
				director.Owner.StartCoroutine(taskDisconnectCopyControl());
				return true;
			case "waitDialogClosing":
				// Unlike Pause, this keeps the frame open.
				isPaused = true;
				secondaryIndex = currentIndex;
				director.Owner.StartCoroutine(waitUntil(task, null));
				return true;
			case "waitHPDeath":
			case "waitEPDeath":
			case "waitEPRecover":
			case "waitAPDeath":
				Pause();
				director.Owner.StartCoroutine(waitUntil(task, Find(Cell(row, ColumnArg), Number(row, ColumnArg + 1))));
				return true;
			default:
				string[] param = new string[row.Length - ColumnTask];
				System.Array.Copy(row, ColumnTask, param, 0, param.Length);
				dialogHandler.dialogCommand(param);
				// Any other task goes to the handler with its arguments. The script waits only if
				// the handler paused it.
				return isPaused;
			}
		}

		// the character a task names: P and DP the heroes, E the enemies, by their index; null when gone
		private CharBase Find (string code, int index){
			if (code == Codes[1]){
				// Enemies are counted up to DialogProgress, not to the length of the array.
				return index < director.DialogProgress ? director.Enemies[index] : null;
			}
			return index < director.PlayerCount ? director.Players[index] : null;
		}

		// a new character of the kind a code names (E an enemy preset, else a hero), for the portrait camera
		private CharBase CreateCharacter (string str, int charID){
			CharacterConfig config;
			if (str == Codes[1]){
				config = gameData.Presets[charID];
			}else{
				config = gameData.Occupations[charID];
			}
			GameObject unit = director.CreateUnit(config);
			CharBase core;
			if (str == Codes[1]){
				core = unit.AddComponent<Enemy>();
			}else{
				core = unit.AddComponent<Player>();
			}
			// Both Initialize calls are made, in this order.
			core.Initialize();
			core.Initialize(config);
			return core;
		}

		private IEnumerator open (bool useUpperDialog){
			while (director.IsDialogActive){
				yield return null;
			}
			dialogHandler.dialogStarted(useUpperDialog);
		}

		// a tap once the frame is up reads on
		private IEnumerator waitTap (){
			TouchInput touchInput = TouchInput.GetSingletonInstance();
			bool tapped = false;
			while (!tapped){
				yield return null;
				touchInput.InspectTouch(true);
				// A tap counts only while the director reports that the dialog is closing and the
				// first finger reads 1.
				tapped = director.IsDialogClosing && touchInput.touchFingerCnt > 0 && touchInput.touchFingers[0] == 1;
			}
			Next();
		}

		private IEnumerator waitFight (){
			do {
				yield return new WaitForSeconds(BattleDirector.ShortWaitSeconds);
			} while (director.IsTurnActive || director.DialogProgress == 0);
			Next();
		}

		// checks the row's wait again and again until it calls Resume()
		private IEnumerator waitUntil (string task, CharBase cb){
			int index = currentIndex;
			// If the character is already gone, the wait ends at once, except for
			// waitDialogClosing, which needs no character.
			if (cb == null && task != "waitDialogClosing"){
				Resume();
				yield break;
			}
			// waitEPRecover compares against the hp at the start of the wait.
			float p = task == "waitEPRecover" ? cb.hp : 0f;
			// Ends when Resume clears isPaused, or when a later pause has moved secondaryIndex to
			// another row.
			while (isPaused && secondaryIndex == index){
				yield return director.Owner.StartCoroutine(check(task, cb, p));
			}
		}

		private IEnumerator check (string task, CharBase cb, float p){
			switch (task){
			case "waitHPDeath":
				return waitHPDeath(cb);
			case "waitEPDeath":
				return waitEPDeath(cb);
			case "waitEPRecover":
				return waitEPRecover(cb, p);
			case "waitAPDeath":
				return waitAPDeath(cb);
			default:
				return waitDialogClosing();
			}
		}

		private static string Cell (string[] row, int column){
			// Missing trailing cells read as "", so short rows are allowed.
			return column < row.Length ? row[column] : "";
		}

		private static int Number (string[] row, int column){
			return GameUtil.ParseInt(Cell(row, column));
		}

		private static float Seconds (string[] row){
			// The invariant culture makes "1.5" parse the same on any device locale. An empty cell
			// throws FormatException.
			return float.Parse(Cell(row, ColumnArg), System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
