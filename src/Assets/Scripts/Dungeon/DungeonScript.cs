/*
 * Runs one battle scene as a set of coroutines hosted on Owner. Dialog callbacks slide an intro
 * panel in and out. An entrance routine fades the screen in and walks the party forward. A turn
 * routine waits for every unit to settle, then scrolls to the next stage. Three ending routines
 * (victory, retreat and arena result) pay out rewards, fade to black and leave the scene. The
 * routines coordinate through shared flags such as IsBusy, IsTurnActive and IsInputLocked, and
 * through per-frame play counters, and IsBusy lets only the first ending routine to start run.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

namespace App.Effects
{
public sealed partial class BattleDirector : CanObfusFull , DialogHandlerCaller {

	/// <summary>
	/// EndSceneRoutine compares the current stage's StageId with this value to choose load level 5
	/// instead of 4.
	/// </summary>
	public const int FinalStageId = 34;
	public const string MusicPathPrefix = "Music/";
	public const string SoundPathPrefix = "Sound/";
	public const string ItemPathPrefix = "Item/";
	public const int MaxRosterSize = 14;
	/// <summary>
	/// TurnRoutine moves the far background by the stage offset times this factor; an offset of 12
	/// moves it 7.2 units, which gives it a parallax lag.
	/// </summary>
	private const float BACKGROUND_PARALLAX = 0.6f;
	public const float ShortWaitSeconds = 0.15f;
	public const int PartyCount = 3;
	public const float StepDelaySeconds = 0.15f;
	public const int SlotIndexFirst = 0;
	public const int SlotIndexSecond = 1;
	public const int SlotIndexThird = 2;
	public const int SlotIndexFourth = 3;
	public const int SlotIndexFifth = 4;
	public const int SlotIndexSixth = 5;
	public const float KnockbackDistance = 25f;
	private const float LOWER_X_MIN = 0.01f;
	private const float LOWER_X_MAX = 40f;
	public const float CameraHeightOffset = 7.9f;
	public const float MinMoveThreshold = 0.005f;
	private const float CAMERA_BOSS_X = 3f;
	private const float BOSS_POST_OFFSET_X = 3f;
	private const float BOSS_POST_MIN_X = 12f;
	public const float FadeDuration = 0.25f;
	public const float HitStrength = 0.6f;
	public const float HalfDelay = 0.5f;
	public const float ShakeAmount = 0.5f;
	public const float LongWaitSeconds = 3f;
	private const float FAR_DISTANCE = 2000f;
	public const int CameraModeDefault = 0;
	public const int MenuPageCount = 8;
	public const int TutorialStepCount = 13;
	public const int AnimationLayerA = 9;
	public const int AnimationLayerB = 10;
	public const int AnimationLayerC = 11;
	public const int AnimationLayerD = 12;
	public const int ButtonMaskLeft = 16;
	public const int ButtonMaskRight = 17;
	public const int SpriteLayerMask = 256;
	public const int OverlayLayerMask = 8192;
	public const int UiLayerMask = 512;
	public const int EffectLayerMask = 1024;
	public const int DecalLayerMask = 4096;
	public const int HudLayerMask = 65536;
	public const int EventIdStart = 3000;
	public const int EventIdSecond = 3001;
	public const int EventIdThird = 3002;
	/// <summary>
	/// The move marker's "actual" child in IntroSequence uses this value as its material render
	/// queue.
	/// </summary>
	public const int RenderQueueOverlay = 3003;
	public const int EventIdFifth = 3004;
	public const int EventIdSixth = 3100;
	private const string HASH_TWEEN_ANIM_SHAKE = "cameraShake";
	public const int ModeIdle = 0;
	public const int ModeActive = 1;
	public const int ModeWait = 2;
	public const int ModeResult = 3;
	public const int ModeDone = 6;
	private const float STEP_WAIT = 0.3f;
	private const int MAX_RENDERED = 20;
	private const int PHASE_START = 0;
	private const int PHASE_MOVE = 1;
	private const int PHASE_ACT = 2;
	public const int PhaseFinal = 3;
	public const int PhaseAfter = 4;
	private const int MUSIC_NORMAL = 0;
	private const int MUSIC_BOSS = 1;
	protected const string SpellEffectPath = "Effects/Spell_PF";
	private const float DIALOG_MOVE_TIME = 0.5f;
	private const int CAMERA_BOSS_ATATTACK_MSG = 35;
	private const int HOLDER_FIRST = 0;
	private const int HOLDER_SECOND = 1;
	private const int HOLDER_THIRD = 2;
	private const int HOLDER_FOURTH = 3;
	private const int CHANNEL_FIRST = 0;
	private const int CHANNEL_SECOND = 1;
	private const int CHANNEL_THIRD = 2;

	public BrainWrap Owner;
	/// <summary>
	/// The constructor assigns this, so it refers to the most recently constructed director.
	/// </summary>
	private static BattleDirector ds;
	private GameData gameData;
	public PrefabStore Prefabs;
	public Camera MainCamera;
	private Camera mainCam;
	private Camera shopCam;
	private Camera bossCam;
	private Camera inputCam;
	
	private Transform theCameraTran;
	private Transform mainCamUpperTran;
	private Transform mainCamLowerTran;
	private Animation cameraAnimation;
	private AnimationState cameraShakeState;
	
	public float CameraHeight;
	public float PlayerSpacing;
	public float EnemySpacing;
	public float ScrollSpeed;
	public float RightBoundX;
	
	public Transform CameraTarget;
	public int PetCount;
	public int PlayerCount;
	public int ReserveCount;
	private Transform stageOverlay;
	public int DialogProgress;
	public int CharBaseCount;
	private Transform backgroundRoot;
	private Transform fadeCover;
	private Vector3[] childPoses;
	private Transform[] levelBars;
	private Transform[] levelBarBacks;
	public bool IsBusy;
	public bool IsCameraLocked;
	public bool IsDialogActive;
	public bool IsDialogClosing;
	private Boss boss;
	public bool IsTurnActive;
	public bool IsInputLocked;
	public bool IsBattleOver;
	public bool IsCommandPending;
	public bool IsAutoPlay;
	public bool IsSkipRequested;
	public bool IsCameraShaking;
	public bool IsResultShown;
	public bool IsEnemyTurn;
	public bool IsPlayerTurn;
	private int counter;
	private float timer;
	private bool holdTurn;
	public Transform CameraPivot;
	private ScreenCacher scCache;
	private Transform sceneRoot;
	private Transform farBackground;
	private int turnIndex;
	private Transform previousStage;
	public Transform CurrentStage;
	private float stageScale;
	private ActionState arena;
	private BattleSlot stage;
	private ScanSettings wave;
	private int waveIndex;
	private int waveCount;
	private bool isScrolling;
	private bool hasOverlay;
	private float moveTimer;
	private float moveDuration;
	private int moveIndex;
	private float targetX;
	private float startX;
	private TouchInput touchInput;
	public Player ActivePlayer;
	public Player TargetPlayer;
	private Transform markerTran;
	private Renderer markerRenderer;
	private Animation markerAnimation;
	private int markerState;
	private Transform extraIcon;
	private Renderer extraRenderer;
	private CountMesh extraCounter;
	private ItemData extraItem;
	private int extraCount;
	public int ActiveOperations;
	public StopMotionEffect StopMotion;
	private Transform comboTran;
	private Renderer comboRenderer;
	private Transform scoreTran;
	private Vector3 scoreStart;
	private float scoreScale;
	private MeshRenderer scoreRendererA;
	private MeshRenderer scoreRendererB;
	private Transform guideTran;
	private Transform guideArrow;
	private Transform bannerTran;
	private Transform introFrame;
	private Material bannerMaterial;
	private TextMesh bannerText;
	private Transform introStroke;
	private Vector3 strokeStart;
	private Vector3 introHiddenPos;
	private int dialogPose;
	private CharacterView characterView;
	private int score;
	private TextMesh coinText;
	private TextMesh coinShadow;
	private Transform coinTran;
	private Vector3 coinStart;
	private TextMesh itemText;
	private TextMesh itemShadow;
	private Transform itemTran;
	private Vector3 itemStart;
	private TextMesh infoTextA;
	private TextMesh infoTextB;
	private TextMesh infoTextC;
	private TextMesh infoTextD;
	private Renderer infoRenderer;
	private IntroSequence introSequence;
	private UvGrid iconGrid = new UvGrid(2, 3);
	private UvGrid numberGrid = new UvGrid(11, 11);
	private UvGrid badgeGrid = new UvGrid(4, 4);
	/// <summary>
	/// FrameAnimRoutine uses this grid to turn a frame step into a texture offset.
	/// </summary>
	private UvGrid frameGrid = new UvGrid(2, 1);
	
	public Vector3[] SlotPositions = new Vector3[4];
	public Pet[] Pets = new Pet[6];
	public Player[] Players = new Player[4];
	public Player[][] PlayerGroups = new Player[3][];
	public int[] PlayerGroupSizes = new int[3];
	public Player[] Reserves = new Player[8];
	public Enemy[] Enemies = new Enemy[10];
	public Enemy[][] EnemyGroups = new Enemy[3][];
	public int[] EnemyGroupSizes = new int[3];
	public List<CharBase> AllCharacters = new List<CharBase>();
	public CharBase[] CharBases = new CharBase[10];
	
	public Vector3[][] PathPoints = new Vector3[6][];
	
	private Color lightColor = new Color (0.075f, 0.075f, 0.075f);
	private float lightIntensity = 0.8f;
	
	private Renderer[] allRendered = new Renderer[20];
	private int[] uncoCount = new int[10];
	private Vector2[] effectOffsets = new Vector2[10];
	private Transform[] effectTrans = new Transform[10];
	private Player[] effectOwners = new Player[10];
	private Transform[] effectTargets = new Transform[10];
	private Vector3[] effectStarts = new Vector3[10];
	private Transform[] frameTrans = new Transform[10];
	private Transform[] frameParents = new Transform[10];
	private Renderer[] frameRenderers = new Renderer[10];
	private Animation[] frameAnimations = new Animation[10];
	/// <summary>
	/// These are generation counters, one per frame slot. Each loop play increments its slot, and
	/// end routines compare the count before and after a wait to detect a newer play.
	/// </summary>
	private int[] framePlayCounts = new int[10];
	private Material[] frameMaterials = new Material[10];
	/// <summary>
	/// These are the clip names played on frameAnimations: the looping hit clip and the closing
	/// clip.
	/// </summary>
	private string loopClip = "loop";
	private string endClip = "end";
	private Transform[] slotIcons = new Transform[3];
	private Transform[] slotFrames = new Transform[3];
	private Renderer[] slotRenderers = new Renderer[3];
	private CountMesh[] slotCounters = new CountMesh[3];
	private Transform[] labelTrans = new Transform[4];
	private Renderer[] labelRenderers = new Renderer[4];
	private TextMesh[] labelTexts = new TextMesh[4];
	/// <summary>
	/// Each array is indexed by dialogPose, with 0 for the lower dialog and 1 for the upper. The
	/// shown pose is the slide target, and the hidden pose is where the slide starts and ends.
	/// </summary>
	private Vector3[] introShownPoses = new Vector3[] { new Vector3(0f, 5.29f, -7.23f), new Vector3(0f, 10.22f, -4.37f) };
	private Vector3[] introHiddenPoses = new Vector3[] { new Vector3(0f, 3.23f, -8.43f), new Vector3(0f, 12.26f, -3.18f) };

	private bool[] nameHolderEnabled = new bool[5];
	/// <summary>
	/// TurnRoutine flags the entry at the current turnIndex before advancing that index.
	/// </summary>
	private bool[] playedNames = new bool[5];

	/// <summary>
	/// FadeAudioRoutine fades marches[0] to zero before calling StopMusic(0).
	/// </summary>
	private AudioSource[] musics = new AudioSource[3];
	private AudioSource[] marches = new AudioSource[2];
	private int nowPlaying = 1;
	private float musicVolume = 1f;

	/// <summary>
	/// Stores the owner, whose StartCoroutine hosts every routine below.
	/// </summary>
	public BattleDirector(BrainWrap a)
	{
		Owner = a;
		ds = this;
	}
	
	/// <summary>
	/// Both quaternions below are built once from this angle at type initialisation, so later
	/// changes to CameraTiltAngle do not update them.
	/// </summary>
	public static float CameraTiltAngle = 30.15f;
	public static readonly Quaternion CameraTiltDown = Quaternion.Euler( - CameraTiltAngle, 0, 0);
	public static readonly Quaternion CameraTiltUp = Quaternion.Euler( CameraTiltAngle, 0, 0);
	
	public static Color HighlightColor = new Color(0.25f, 0.25f, 0.25f);
	/// <summary>
	/// The nested Math.Max calls evaluate to 10, which is the length passed to CreateSequence.
	/// </summary>
	private static int[] dialogTypes = GameUtil.CreateSequence(Math.Max(6, Math.Max(4, 10)), 0);
	
	/// <summary>
	/// Marks a dialog as running and slides the intro frame in over 0.5 s, from the hidden pose to
	/// the shown pose of the chosen side. It also starts a looping stroke wiggle, and after the
	/// same 0.5 s DialogCloseWaitRoutine raises IsDialogClosing.
	/// </summary>
	public void dialogStarted(bool useUpperDialog)
	{
		IsTurnActive = true;
		IsDialogActive = true;
		if (useUpperDialog)
		{
			dialogPose = 1;
		}
		else
		{
			dialogPose = 0;
		}
		
		GameUtil.SetActive(introFrame, true);
		characterView.Show();
		// The frame is snapped to the hidden pose first, so the slide always starts off-screen
		// even if an earlier close tween was cut short.
		introFrame.position = introHiddenPoses[dialogPose];
		iTween.MoveTo(introFrame.gameObject, iTween.Hash(
			"position", introShownPoses[dialogPose],
			"time" , 0.5f,
			"easetype", iTween.EaseType.easeOutSine
			));
		
		// MoveBy is relative, so the stroke is reset to its start before each dialog; without the
		// reset, every dialog would shift the wiggle further.
		introStroke.localPosition = strokeStart;
		iTween.MoveBy(introStroke.gameObject, iTween.Hash(
			"x" , 0.3f,
			"time", 0.2f,
			"easetype", iTween.EaseType.easeInOutSine,
			"looptype", iTween.LoopType.pingPong
			));
		
		// The wait matches the 0.5 s slide-in, so IsDialogClosing only turns on once the panel has
		// arrived.
		Owner.StartCoroutine(DialogCloseWaitRoutine(0.5f));
		
		RefreshHud();
	}
	
	/// <summary>
	/// Slides the frame back to the hidden pose of the same side and stops the stroke loop.
	/// DialogEndRoutine then deactivates the frame once the 0.5 s slide is over. Outside the
	/// tutorial, a dialog ending with no wave and DialogProgress at 0 sets IsBattleOver.
	/// </summary>
	public void dialogEnded()
	{
		if (!gameData.IsTutorial)
		{
			if (wave == null && DialogProgress == 0) {
				IsBattleOver = true;
			}
		}
		
		IsDialogClosing = false;
		iTween.MoveTo(introFrame.gameObject, iTween.Hash(
			"position", introHiddenPoses[dialogPose],
			"time", 0.5f,
			"easetype", iTween.EaseType.easeInSine
			));
		
		// The stroke tween uses pingPong looping and never ends by itself, so it must be stopped
		// here.
		iTween.Stop(introStroke.gameObject);
		Owner.StartCoroutine(DialogEndRoutine(0.5f));
		if (!gameData.IsTutorial) GameUtil.AfterDialog();
	}
	
	/// <summary>
	/// Dispatches on the first element only, so param needs at least one entry; unknown commands
	/// are ignored.
	/// </summary>
	public void dialogCommand(string[] param)
	{
		if (param[0] == "showPause")
		{
			introSequence.ShowPause();
		}
		else if (param[0] == "greetingDone")
		{
			introSequence.EnterBossSequence();
		}
	}

	#region PRIVATE METHODS

	/// <summary>
	/// Scene opening. After 0.3 s it updates the camera bounds, assigns the stage speaker if there
	/// is one, and fades the cover out over 1.5 s while the party walks in. It then polls until the
	/// party has stopped and starts the normal music. Outside the tutorial it begins the first
	/// turn; in the tutorial it notifies IntroSequence instead.
	/// </summary>
	private IEnumerator EntranceRoutine()
	{
		IsTurnActive = true;
		yield return new WaitForSeconds(0.3f);
		UpdateCameraBounds();
		if (stage.speaker != null)
		{
			characterView.SetSpeaker(stage.speaker);
		}
		// The same value is used as the fade time and as the wait below, so the cover renderer is
		// only turned off once it is fully transparent.
		float waitSeconds = 1.5f;
		fadeCover.renderer.enabled = true;
		iTween.FadeTo(fadeCover.gameObject, iTween.Hash(
			"alpha", 0f,
			"time", waitSeconds,
			"easetype", iTween.EaseType.easeInCubic
			));
		// In the tutorial, the first player starts at -PlayerSpacing and walks 2 units right, and
		// the second player stands two widths behind and does not walk. With PlayerSpacing 5 and
		// width 1, that is a walk from -5 to -3 with the second player at -7.
		if (gameData.IsTutorial)
		{
			Player unit = Players[0];
			Vector3 position = new Vector3(-PlayerSpacing, 0f, 0f);
			unit.cachedTransform.position = position;
			position.x += 2f;
			unit.WalkTo(ref position, false);
			unit = Players[1];
			position = new Vector3(-PlayerSpacing - 2f * unit.width, 0f, 0f);
			unit.cachedTransform.position = position;
		}
		else
		{
			// Outside the tutorial, each of the first PlayerCount players walks 3 units right of
			// where it stands.
			for (int index = 0; index < PlayerCount; index++)
			{
				Player unit = Players[index];
				Vector3 position = unit.transform.position;
				position.x += 3f;
				unit.WalkTo(ref position, false);
			}
		}
		yield return new WaitForSeconds(waitSeconds);
		fadeCover.renderer.enabled = false;
		
		bool hasActive;
		// Polls every 0.15 s until no living player is moving. It also stops early if an ending
		// routine has set IsBusy, so a quick end is not delayed by walking units.
		do
		{
			yield return new WaitForSeconds(0.15f);
			hasActive = false;
			for (int index = 0; index < PlayerCount; index++)
			{
				Player unit = Players[index];
				if (unit.isAlive && unit.moveState != 0)
				{
					hasActive = true;
				}
			}
		} while (hasActive && !IsBusy);
		
		PlayMusic(0);
		if (!gameData.IsTutorial)
		{
			BeginNextTurn();
		}
		else
		{
			introSequence.OnEntranceDone();
		}
	}

	/// <summary>
	/// Shows frame slot frameIndex with the grid cell for frameStep and restarts its loop clip,
	/// then waits one clip length. Incrementing the play count tells any pending end routine for
	/// the slot that a newer play has started.
	/// </summary>
	private IEnumerator FrameAnimRoutine(int frameIndex, int frameStep)
	{
		frameRenderers[frameIndex].enabled = true;
		frameMaterials[frameIndex].mainTextureOffset = frameGrid.OffsetOf(frameStep);
		framePlayCounts[frameIndex]++;
		frameAnimations[frameIndex].Stop();
		frameAnimations[frameIndex].Play(loopClip);
		float duration = frameAnimations[frameIndex][loopClip].length;
		yield return new WaitForSeconds(duration);
	}

	private IEnumerator FrameAnimEndRoutine(int column)
	{
		// The count is saved before the end clip plays. If a new loop starts during the wait, the
		// count changes and the renderer stays on for that new play.
		int savedCount = framePlayCounts[column];
		frameAnimations[column].Stop();
		frameAnimations[column].Play(endClip);
		float duration = frameAnimations[column][endClip].length;
		yield return new WaitForSeconds(duration);
		if (savedCount == framePlayCounts[column])
		{
			frameRenderers[column].enabled = false;
		}
	}

	private IEnumerator RepeatHitRoutine(int slot, int arg)
	{
		// This is the count this routine's own play will produce. For example, a count of 4 gives
		// nextCount 5; if another hit raises it to 6 during the loop, the end clip is skipped and
		// the newer hit keeps the frame.
		int nextCount = framePlayCounts[slot] + 1;
		yield return Owner.StartCoroutine(FrameAnimRoutine(slot, arg));
		if (nextCount == framePlayCounts[slot])
		{
			yield return Owner.StartCoroutine(FrameAnimEndRoutine(slot));
		}
	}

	/// <summary>
	/// Hides the marker and finishes at once, without waiting.
	/// </summary>
	private IEnumerator HideRendererRoutine()
	{
		markerRenderer.enabled = false;
		yield break;
	}

	/// <summary>
	/// Ends a turn. It locks input, waits until every unit is settled and no hold is active, and
	/// cancels all attacks. If SpawnNextStage returns a stage, it scrolls the old stage out and the
	/// new one in over 3 s while the party walks, then normalises positions and destroys the old
	/// stage. Outside the tutorial, it finally unlocks input and begins the next turn.
	/// </summary>
	private IEnumerator TurnRoutine()
	{
		playedNames[turnIndex] = true;
		turnIndex++;
		IsInputLocked = true;
		IsTurnActive = true;
		IsCommandPending = true;
		ResetTurnState();
		CloseMenus();
		
		bool anyBusy;
		// A unit counts as busy if it is not idle, is acting, or is dead. The loop therefore keeps
		// waiting while any of the first PlayerCount players or PetCount pets is dead, and each
		// scan stops at the first busy unit.
		do
		{
			yield return new WaitForSeconds(0.15f);
			anyBusy = false;
			for (int index = 0; index < PlayerCount && !anyBusy; index++)
			{
				Player player = Players[index];
				if (player.isAlive)
				{
					if (!player.IsIdle() || player.IsActing())
					{
						anyBusy = true;
					}
				}
				else
				{
					anyBusy = true;
				}
			}
			for (int index = 0; index < PetCount && !anyBusy; index++)
			{
				Pet pet = Pets[index];
				if (pet.isAlive)
				{
					if (!pet.IsIdle() || pet.IsActing())
					{
						anyBusy = true;
					}
				}
				else
				{
					anyBusy = true;
				}
			}
		} while (anyBusy);
		
		// holdTurn is raised and cleared elsewhere; this loop pauses the stage change for as long
		// as it stays true.
		while (holdTurn)
		{
			yield return new WaitForSeconds(0.15f);
		}
		
		for (int index = 0; index < PetCount; index++)
		{
			Pets[index].CancelAttack(true);
		}
		for (int index = 0; index < PlayerCount; index++)
		{
			Players[index].CancelAttack(true);
		}
		// A null result skips the whole scroll block, and the routine goes straight to the 0.3 s
		// wait and the unlock.
		GameObject spawned = SpawnNextStage();
		if (gameData.IsTutorial)
		{
			introSequence.OnStageAdvance();
		}
		if (spawned != null)
		{
			previousStage = CurrentStage;
			CurrentStage = spawned.transform;
			PrepareStage();
			// For example, a stageScale of 1.5 gives an offset of 18. The new stage starts at +18
			// and slides to 0, the old stage and backgroundRoot slide to -18, and the far
			// background moves left by 18 × 0.6 = 10.8.
			float offset = 12f * stageScale;
			Vector3 offsetVector = new Vector3(offset, 0f, 0f);
			CurrentStage.localPosition = offsetVector;
			// This flag is only set when a stage overlay exists. In that case the players are also
			// tweened to their slot positions, and pets past RightBoundX are pulled back to it.
			bool hasSecondStage = false;
			iTween.MoveTo(previousStage.gameObject, iTween.Hash(
				"x", -offset,
				"time", 3f,
				"easetype", iTween.EaseType.easeInOutSine
				));
			iTween.MoveTo(CurrentStage.gameObject, iTween.Hash(
				"x", 0,
				"time", 3f,
				"easetype", iTween.EaseType.easeInOutSine
				));
			iTween.MoveTo(farBackground.gameObject, iTween.Hash(
				"x", farBackground.position.x - offset * BACKGROUND_PARALLAX,
				"time", 3f,
				"easetype", iTween.EaseType.easeInOutSine
				));
			iTween.MoveTo(backgroundRoot.gameObject, iTween.Hash(
				"x", -offset,
				"time", 3f,
				"easetype", iTween.EaseType.easeInOutSine
				));
			if (hasOverlay)
			{
				stageOverlay.localPosition = offsetVector;
				iTween.MoveTo(stageOverlay.gameObject, iTween.Hash(
					"x", 0,
					"time", 3f,
					"easetype", iTween.EaseType.easeInOutSine
					));
				hasSecondStage = true;
			}
			for (int index = 0; index < PlayerCount; index++)
			{
				Player player = Players[index];
				if (player.isAlive)
				{
					player.StartWalk();
				}
			}
			// The doubled walk speed lasts for the scroll and is reset to 1 after the stages are
			// snapped into place.
			SetWalkSpeed(2f, true);
			for (int index = 0; index < PlayerCount; index++)
			{
				Player player = Players[index];
				if (player.isAlive)
				{
					player.PlayWalk();
					if (hasSecondStage)
					{
						iTween.MoveTo(player.gameObject, iTween.Hash(
							"position", SlotPositions[player.slotIndex],
							"time", 3f,
							"easetype", iTween.EaseType.easeInOutSine
							));
					}
				}
			}
			for (int index = 0; index < PetCount; index++)
			{
				Pet pet = Pets[index];
				if (pet.isAlive)
				{
					pet.SetFollow(false);
					pet.PlayWalk();
					if (hasSecondStage)
					{
						if (pet.cachedTransform.position.x > RightBoundX)
						{
							iTween.MoveTo(pet.gameObject, iTween.Hash(
								"x", RightBoundX,
								"time", 3f,
								"easetype", iTween.EaseType.easeInOutSine
								));
						}
					}
				}
			}
			RefreshHud();
			yield return new WaitForSeconds(3f);
			
			// The tweens are stopped explicitly after the 3 s wait, so none of them can overwrite
			// the position snap that follows.
			iTween.Stop(CurrentStage.gameObject);
			iTween.Stop(backgroundRoot.gameObject);
			if (hasOverlay)
			{
				iTween.Stop(stageOverlay.gameObject);
			}
			yield return new WaitForEndOfFrame();
			
			// backgroundRoot is reset to the origin while each child keeps its world position.
			// This stops the root's offset from growing by one stage offset on every scroll.
			int childCount = backgroundRoot.childCount;
			Vector3[] childPositions = new Vector3[childCount];
			for (int index = 0; index < childCount; index++)
			{
				childPositions[index] = backgroundRoot.GetChild(index).position;
			}
			backgroundRoot.position = Vector3.zero;
			for (int index = 0; index < childCount; index++)
			{
				backgroundRoot.GetChild(index).position = childPositions[index];
			}
			yield return new WaitForEndOfFrame();
			
			CurrentStage.position = Vector3.zero;
			if (hasOverlay)
			{
				stageOverlay.position = Vector3.zero;
			}
			// The old stage is destroyed only after every tween on the new stage has been stopped
			// and the positions have been snapped.
			UnityEngine.Object.Destroy(previousStage.gameObject);
			previousStage = null;
			SetWalkSpeed(1f, false);
			for (int index = 0; index < PlayerCount; index++)
			{
				Player player = Players[index];
				if (player.isAlive)
				{
					player.PlayIdle();
				}
			}
			for (int index = 0; index < PetCount; index++)
			{
				Pet pet = Pets[index];
				if (pet.isAlive)
				{
					pet.PlayIdle();
				}
			}
			UpdateCameraBounds();
		}
		yield return new WaitForSeconds(0.3f);
		
		IsInputLocked = false;
		IsCommandPending = false;
		if (!gameData.IsTutorial)
		{
			BeginNextTurn();
		}
	}

	/// <summary>
	/// Runs ability number index of the character and waits until it finishes. The on-screen slot
	/// counter shows the selected player's abilities, so it is only restarted, from 0 to the
	/// ability cooldown, when this character is ActivePlayer. A leader also triggers hint 1.
	/// </summary>
	private IEnumerator AbilityLoopRoutine(CharBase character, int index)
	{
		Ability ability = character.all[index];
		if (ActivePlayer == character)
		{
			CountMesh countMesh = slotCounters[index];
			countMesh.Restart(0f, ability.coolDown, 0f);
		}
		if (character.isLeader)
		{
			ShowHint(1);
		}
		yield return Owner.StartCoroutine(ability.RunAbility());
	}

	/// <summary>
	/// Shrinks each visible ability slot and the extra-item icon to zero scale over 0.15 s, then
	/// stops those tweens. The renderers stay enabled unless unlock is true, which lets
	/// ShowSlotsRoutine scale the extra icon back up. clearFirst also drops the current selection
	/// first.
	/// </summary>
	private IEnumerator HideSlotsRoutine(bool clearFirst, bool unlock)
	{
		if (clearFirst)
		{
			ActivePlayer = null;
			RefreshSelection();
		}
		bool anyHidden = false;
		for (int index = 0; index < 3; index++)
		{
			if (slotRenderers[index].enabled)
			{
				iTween.ScaleTo(slotIcons[index].gameObject, iTween.Hash(
					"scale", Vector3.zero,
					"time", 0.15f
					));
				anyHidden = true;
			}
		}
		if (extraRenderer.enabled)
		{
			Puncher.StopPunch(extraIcon);
			iTween.ScaleTo(extraIcon.gameObject, iTween.Hash(
				"scale", Vector3.zero,
				"time", 0.15f
				));
			anyHidden = true;
		}
		// The wait and the tween stops only happen when something was actually animating.
		if (anyHidden)
		{
			yield return new WaitForSeconds(0.15f);
			for (int index = 0; index < 3; index++)
			{
				if (slotRenderers[index].enabled)
				{
					iTween.Stop(slotIcons[index].gameObject);
				}
			}
			if (extraRenderer.enabled)
			{
				iTween.Stop(extraIcon.gameObject);
			}
			yield return new WaitForEndOfFrame();
		}
		if (unlock)
		{
			for (int index = 0; index < 3; index++)
			{
				slotRenderers[index].enabled = false;
				slotCounters[index].HideRenderer();
			}
		}
	}

	/// <summary>
	/// Rebuilds the ability slots for the selected player. ActiveOperations is raised for the whole
	/// routine and lowered on every exit path.
	/// </summary>
	private IEnumerator ShowSlotsRoutine()
	{
		ActiveOperations++;
		Player player = ActivePlayer;
		yield return Owner.StartCoroutine(HideSlotsRoutine(false, false));
		// The player is captured before the hide wait. If the battle ended, the selection was
		// cleared, or a different player was chosen meanwhile, this run stops and leaves the newer
		// selection to its own run.
		if (IsBattleOver || ActivePlayer == null || player != ActivePlayer)
		{
			ActiveOperations--;
			yield break;
		}
		bool anyShown = false;
		for (int index = 0; index < 3; index++)
		{
			Ability ability = ActivePlayer.all[index];
			if (ability == null)
			{
				slotRenderers[index].enabled = false;
				slotCounters[index].HideRenderer();
			}
			else
			{
				Material material = slotRenderers[index].material;
				material.mainTexture = ability.icon;
				slotRenderers[index].enabled = true;
				// Each counter resumes from the ability's current timer instead of zero, so a
				// cooldown already running stays accurate.
				slotCounters[index].Restart(ability.timer, ability.coolDown, 0f);
				slotIcons[index].localScale = Vector3.zero;
				iTween.ScaleTo(slotIcons[index].gameObject, iTween.Hash(
					"scale", Vector3.one,
					"time", 0.3f,
					"easetype", iTween.EaseType.easeOutElastic
					));
				anyShown = true;
			}
		}
		if (extraRenderer.enabled)
		{
			iTween.ScaleTo(extraIcon.gameObject, iTween.Hash(
				"scale", Vector3.one,
				"time", 0.3f,
				"easetype", iTween.EaseType.easeOutElastic
				));
			anyShown = true;
		}
		if (anyShown)
		{
			// This wait is the 0.3 s pop tween plus a 0.15 s margin.
			yield return new WaitForSeconds(0.45000002f);
		}
		ActiveOperations--;
	}

	/// <summary>
	/// Does nothing when music is off. Otherwise it fades marches[0] to silence over 1 s and stops
	/// track 0 after 1.15 s, which leaves a margin after the fade. PlayMusic(1) only runs when flag
	/// is true, which is only the case for the victory path.
	/// </summary>
	private IEnumerator FadeAudioRoutine(bool flag)
	{
		if (!gameData.IsMusicOn)
		{
			yield break;
		}
		iTween.AudioTo(Owner.gameObject, iTween.Hash(
			"volume", 0,
			"time", 1f,
			"audiosource", marches[0]
			));
		yield return new WaitForSeconds(1.15f);
		StopMusic(0);
		if (flag)
		{
			PlayMusic(1);
		}
	}

	/// <summary>
	/// Polls every 0.15 s until all living players have stopped moving. On each pass, living
	/// players that have already stopped get their attacks cancelled.
	/// </summary>
	public IEnumerator WaitForIdleRoutine()
	{
		bool anyAlive;
		do
		{
			yield return new WaitForSeconds(0.15f);
			anyAlive = false;
			for (int index = 0; index < PlayerCount; index++)
			{
				Player player = Players[index];
				if (player.isAlive)
				{
					if (player.moveState != 0)
					{
						anyAlive = true;
					}
					else
					{
						player.CancelAttack(true);
					}
				}
			}
		} while (anyAlive);
	}

	/// <summary>
	/// Victory path. It exits if another ending is already running, then locks controls, clears the
	/// selection and HUD, and waits for the party to stop. Next it marks the level passed, pays
	/// coins and an item, and fills each survivor's experience bar. Once every bar has finished it
	/// ends the scene and keeps progress.
	/// </summary>
	private IEnumerator BattleRoutine()
	{
		if (IsBusy)
		{
			yield break;
		}
		IsBusy = true;
		IsTurnActive = true;
		LockControls(true, true);
		if (ActivePlayer)
		{
			ClearTarget();
			Owner.StartCoroutine(HidePortraitRoutine());
			Owner.StartCoroutine(HideTargetRoutine());
			RefreshSelection();
		}
		Owner.StartCoroutine(FadeAudioRoutine(true));
		Owner.StartCoroutine(HideSlotsRoutine(false, true));
		HideCommandMenu();
		ShowBanner(true);
		yield return Owner.StartCoroutine(WaitForIdleRoutine());
		yield return new WaitForSeconds(0.3f);
		
		gameData.Passed[gameData.LastLevel] = true;
		// For example, a coinReward of 100, a roll of 1.1 and a scale factor of 1 give 110 coins;
		// the cast at the next step truncates any fraction.
		float reward = UnityEngine.Random.Range(0.8f, 1.2f) * stage.coinReward;
		reward *= GameUtil.ScaleFactor(gameData.SaveVersion);
		int coinsWon = (int)reward;
		gameData.coins += coinsWon;
		ShowCoinGain(coinsWon, 0.8f, 0.5f);
		yield return new WaitForSeconds(0.5f);
		
		ItemData rewardItem = gameData.CreateItem(stage.RewardGrade);
		ShowItemGain(rewardItem, 0.8f, 0.5f);
		yield return new WaitForSeconds(0.5f);
		
		for (int index = 0; index < PlayerCount; index++)
		{
			Player player = Players[index];
			if (player.isAlive)
			{
				// Experience is the stage reward scaled by the player's own level factor,
				// truncated to an int.
				int expGained = (int)(stage.expReward * GameUtil.ScaleFactor(player.level));
				player.StartCoroutine(player.FillBarRoutine(expGained, 3f,
					new Renderer[] { levelBars[player.slotIndex].renderer, levelBarBacks[player.slotIndex].renderer },
					levelBars[player.slotIndex]));
			}
		}
		
		bool anyReady;
		// Polls until no living player is still filling its bar, then holds the result on screen
		// for 2 s.
		do
		{
			yield return new WaitForSeconds(0.15f);
			anyReady = false;
			for (int index = 0; index < PlayerCount; index++)
			{
				Player player = Players[index];
				if (player.isAlive && player.isFillingBar)
				{
					anyReady = true;
					break;
				}
			}
		} while (anyReady);
		yield return new WaitForSeconds(2f);
		
		// FinishFill only runs for living players, but the bars are hidden for the slots of all of
		// the first PlayerCount players.
		for (int index = 0; index < PlayerCount; index++)
		{
			Player player = Players[index];
			if (player.isAlive)
			{
				player.FinishFill();
			}
			levelBars[player.slotIndex].renderer.enabled = false;
			levelBarBacks[player.slotIndex].renderer.enabled = false;
		}
		yield return Owner.StartCoroutine(EndSceneRoutine(true));
	}

	/// <summary>
	/// Highlights the living players and every CharBase, waits 1.5 s and fades to black over 1.5 s.
	/// It then records the win (keeping progress when keepBoss is true), stores the next level in
	/// LoadingScript.pendingLoadLevel, saves, and loads scene 2.
	/// </summary>
	private IEnumerator EndSceneRoutine(bool keepBoss)
	{
		for (int index = 0; index < PlayerCount; index++)
		{
			Player player = Players[index];
			if (player.isAlive)
			{
				player.Select();
			}
		}
		for (int index = 0; index < CharBaseCount; index++)
		{
			CharBase character = CharBases[index];
			character.Select();
		}
		yield return new WaitForSeconds(1.5f);
		
		float fadeTime = 1.5f;
		fadeCover.renderer.enabled = true;
		iTween.FadeTo(fadeCover.gameObject, iTween.Hash(
			"alpha", 1f,
			"time", fadeTime,
			"easetype", iTween.EaseType.easeInCubic
			));
		yield return new WaitForSeconds(fadeTime);
		
		if (keepBoss)
		{
			gameData.KeepProgress();
		}
		gameData.BattleWon = true;
		// Level 5 is chosen only for a non-dirty run that finishes stage FinalStageId; every other
		// case gets 4.
		if (!gameData.IsDirty && stage.StageId == FinalStageId)
		{
			LoadingScript.pendingLoadLevel = 5;
		}
		else
		{
			LoadingScript.pendingLoadLevel = 4;
		}
		gameData.Save();
		Application.LoadLevel(2);
	}

	/// <summary>
	/// Retreat path. It is guarded by IsBusy like the other endings. Living players drop their
	/// targets and retreat with any living pet, then after 1.5 s the screen fades to black and the
	/// routine saves, clears BattleWon and leaves the battle.
	/// </summary>
	private IEnumerator StartFadeRoutine()
	{
		if (IsBusy)
		{
			yield break;
		}
		IsBusy = true;
		IsTurnActive = true;
		Owner.StartCoroutine(FadeAudioRoutine(false));
		Owner.StartCoroutine(HideSlotsRoutine(false, true));
		HideCommandMenu();
		RefreshHud();
		for (int index = 0; index < PlayerCount; index++)
		{
			Player player = Players[index];
			if (player.isAlive)
			{
				player.SetTarget(null);
				player.Retreat();
				if (player.pet != null && player.pet.isAlive)
				{
					player.pet.Retreat();
				}
			}
		}
		yield return new WaitForSeconds(1.5f);
		
		float fadeTime = 1.5f;
		fadeCover.renderer.enabled = true;
		iTween.FadeTo(fadeCover.gameObject, iTween.Hash(
			"alpha", 1f,
			"time", fadeTime,
			"easetype", iTween.EaseType.easeInCubic
			));
		yield return new WaitForSeconds(fadeTime);
		
		gameData.Save();
		gameData.BattleWon = false;
		LeaveBattle();
	}

	/// <summary>
	/// Arena result path, which only pays out when gameData.IsDirty is true. It keeps the best kill
	/// count for the level and pays score × CoinsPerKill coins. An item is only given once the
	/// first kill threshold is met. Both branches end with the same fade, save and exit.
	/// </summary>
	private IEnumerator ResultRoutine()
	{
		if (IsBusy)
		{
			yield break;
		}
		IsBusy = true;
		HideCommandMenu();
		Owner.StartCoroutine(FadeAudioRoutine(false));
		if (gameData.IsDirty)
		{
			gameData.ArenaBestKills[gameData.LastLevel] = Math.Max(score, gameData.ArenaBestKills[gameData.LastLevel]);
			int coinsWon = score * arena.CoinsPerKill;
			gameData.coins += coinsWon;
			ShowCoinGain(coinsWon, 0.8f, 0.5f);
			yield return new WaitForSeconds(0.5f);
			
			// The item grade starts at RewardGrade and rises by one for each further threshold
			// reached. With thresholds {5, 10, 20}, a score of 12 and RewardGrade 2, the grade is
			// 3.
			if (score >= arena.KillThresholds[0])
			{
				int bonus = arena.RewardGrade;
				int count = arena.KillThresholds.Length;
				for (int index = 1; index < count; index++)
				{
					int threshold = arena.KillThresholds[index];
					if (score >= threshold)
					{
						bonus++;
					}
				}
				ItemData rewardItem = gameData.CreateItem(bonus);
				ShowItemGain(rewardItem, 0.8f, 0.5f);
				yield return new WaitForSeconds(0.5f);
			}
			yield return new WaitForSeconds(2f);
		}
		else
		{
			yield return new WaitForSeconds(1.5f);
		}
		
		float fadeTime = 1.5f;
		fadeCover.renderer.enabled = true;
		iTween.FadeTo(fadeCover.gameObject, iTween.Hash(
			"alpha", 1f,
			"time", fadeTime,
			"easetype", iTween.EaseType.easeInCubic
			));
		yield return new WaitForSeconds(fadeTime);
		
		gameData.Save();
		gameData.BattleWon = false;
		LeaveBattle();
	}

	/// <summary>
	/// Raises IsDialogClosing once the slide-in has had time to finish, and tells the tutorial
	/// sequence that the dialog is showing.
	/// </summary>
	private IEnumerator DialogCloseWaitRoutine(float waitSeconds)
	{
		yield return new WaitForSeconds(waitSeconds);
		IsDialogClosing = true;
		if (gameData.IsTutorial)
		{
			introSequence.OnDialogShown();
		}
	}

	/// <summary>
	/// After the slide-out it stops the tween, waits a frame so the stop takes effect, and parks
	/// the frame at introHiddenPos. That is a single stored position, not the per-side hidden
	/// poses. It then deactivates the frame and runs the finish hooks.
	/// </summary>
	private IEnumerator DialogEndRoutine(float waitSeconds)
	{
		yield return new WaitForSeconds(waitSeconds);
		iTween.Stop(introFrame.gameObject);
		yield return new WaitForEndOfFrame();
		IsDialogActive = false;
		introFrame.position = introHiddenPos;
		GameUtil.SetActive(introFrame, false);
		OnDialogFinished();
		if (gameData.IsTutorial)
		{
			introSequence.OnDialogHidden();
		}
	}

	#endregion

	private sealed partial class IntroSequence
	{
		private const float HAND_SCALE = 0.8f;
		private const float HAND_SCALE_SQUARED = 0.64000005f;
		/// <summary>
		/// This matches the -10 the constructor adds to the left of the party to build
		/// offscreenPos.
		/// </summary>
		private const float OFFSCREEN_OFFSET = -10f;

		private BattleDirector director;
		private GameData data;
		private PoseIndex currentPose;
		private Vector3 offscreenPos;
		private Transform moveMarker;
		private Transform hand;
		private Transform upHand;
		private bool handLifted;
		private Player firstPlayer;
		private Player secondPlayer;
		private float waitTimer;
		private int badgeCount;
		private Vector3 guideOrigin;
		/// <summary>
		/// Target points indexed by PoseIndex. The constructor fills entries 2 to 4, and the rest
		/// stay at zero unless set elsewhere.
		/// </summary>
		private Vector3[] poses = new Vector3[37];
		private Vector3 handFrom = Vector3.zero;
		/// <summary>
		/// Added to points so the hand hovers one unit above them.
		/// </summary>
		private Vector3 liftOffset = new Vector3(0f, 1f, 0f);
		private Player[] pair = new Player[2];
		private int[] pairSlots = new int[] { 0, 2 };

		/// <summary>
		/// Reads PlayerSpacing, Prefabs and guideTran from the director, so these must be set
		/// before construction. It instantiates the move marker, the hand and the raised hand at a
		/// point left of the party, draws the marker's "actual" child in the overlay render queue,
		/// and loads the stored value under key "BD".
		/// </summary>
		public IntroSequence(BattleDirector a)
		{
			director = a;
			data = GameData.GetInstance();
			offscreenPos = new Vector3(-director.PlayerSpacing - 10f, 0f, 0f);
			moveMarker = UnityEngine.Object.Instantiate(director.Prefabs.moveToTrans) as Transform;
			moveMarker.position = offscreenPos;
			Transform actual = moveMarker.Find("actual");
			actual.renderer.material.renderQueue = RenderQueueOverlay;
			hand = UnityEngine.Object.Instantiate(director.Prefabs.handTrans) as Transform;
			hand.position = offscreenPos;
			upHand = UnityEngine.Object.Instantiate(director.Prefabs.upHandTrans) as Transform;
			upHand.position = offscreenPos;
			poses[2] = new Vector3(0f, 0f, 0f);
			poses[3] = new Vector3(-3f, 0f, 1.7f);
			poses[4] = new Vector3(0f, 0f, 1.7f);
			badgeCount = data.GetValue("BD");
			guideOrigin = director.guideTran.localPosition;
		}

		/// <summary>
		/// Stops any running hand tween and waits a frame so the stop applies. It then points the
		/// hand from one unit above the subject to the pose target, which is raised by the same
		/// offset when isLifted is true.
		/// </summary>
		private IEnumerator PoseMoveRoutine(PoseIndex pose, Player subject, bool isLifted)
		{
			int poseIndex = (int)pose;
			iTween.Stop(hand.gameObject);
			yield return new WaitForEndOfFrame();
			handFrom = subject.cachedTransform.position;
			Vector3 targetPoint;
			if (isLifted)
			{
				targetPoint = poses[poseIndex] + liftOffset;
			}
			else
			{
				targetPoint = poses[poseIndex];
			}
			PointHand(handFrom + liftOffset, targetPoint, false);
		}

		/// <summary>
		/// Prepares the hand variant for isLifted and waits a frame before pointing it, so the
		/// setup is applied before the move starts.
		/// </summary>
		private IEnumerator PoseSetupRoutine(bool isLifted, Vector3 fromPoint, Vector3 toPoint)
		{
			PrepareHand(isLifted);
			yield return new WaitForEndOfFrame();
			PointHand(fromPoint, toPoint, isLifted);
		}

		/// <summary>
		/// Each value equals the index into poses that it selects.
		/// </summary>
		internal enum PoseIndex
		{
			Pose0 = 0,
			Pose1 = 1,
			Pose2 = 2,
			Pose3 = 3,
			Pose4 = 4,
			Pose5 = 5,
			Pose6 = 6,
			Pose7 = 7,
			Pose8 = 8,
			Pose9 = 9,
			Pose10 = 10,
			Pose11 = 11,
			Pose12 = 12,
			Pose13 = 13,
			Pose14 = 14,
			Pose15 = 15,
			Pose16 = 16,
			Pose17 = 17,
			Pose18 = 18,
			Pose19 = 19,
			Pose20 = 20,
			Pose21 = 21,
			Pose22 = 22,
			Pose23 = 23,
			Pose24 = 24,
			Pose25 = 25,
			Pose26 = 26,
			Pose27 = 27,
			Pose28 = 28,
			Pose29 = 29,
			Pose30 = 30,
			Pose31 = 31,
			Pose32 = 32,
			Pose33 = 33,
			Pose34 = 34,
			Pose35 = 35,
			Pose36 = 36,
			Pose37 = 37,
		}
	}
}
}
