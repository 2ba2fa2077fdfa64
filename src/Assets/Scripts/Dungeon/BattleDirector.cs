/*
 * Runs one battle scene. Initialize finds the scene's HUD objects, picks the stage and its waves,
 * and creates the team's players; Start sets the camera bound and begins the entrance; Update then
 * runs each frame. Characters live in fixed arrays with counts (Players/PlayerCount,
 * Enemies/DialogProgress, Pets/PetCount, CharBases/CharBaseCount), and each add or removal of a
 * player or enemy is followed by RebuildGroups so the all/melee/ranged groups match. Taps go
 * through HandleInput and OnTouch to select a player, pick a target, move or use an ability slot,
 * and CheckTurn moves between waves and on to the result.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

namespace App.Effects
{
public sealed partial class BattleDirector {

	private const float FIELD_HALF_WIDTH = 6f;
	private const float FIELD_NEAR_Z = -1f;
	private const float FIELD_FAR_Z = 2.5f;
	private const float ENTRANCE_DISTANCE = 3f;
	private static readonly string[] MUSIC_NAMES = new string[] { "battle", "victory" };

	/// <summary>
	/// Scratch buffer for SortRenderOrder, filled and emptied within each call and capped at
	/// MAX_RENDERED entries.
	/// </summary>
	private CharBase[] sortedCharacters = new CharBase[MAX_RENDERED];
	/// <summary>
	/// Inactive copy of the scene's Stage, taken in Initialize before play; SpawnNextStage clones
	/// it for each new stage.
	/// </summary>
	private GameObject stageTemplate;

	#region PUBLIC METHODS

	public static BattleDirector GetInstance()
	{
		return ds;
	}

	/// <summary>
	/// The level to go on to is stored in LoadingScript.pendingLoadLevel before scene 2 loads; this
	/// route also sets UIScript.previousSceneIsTitle.
	/// </summary>
	public static void SkipIntro()
	{
		UIScript.previousSceneIsTitle = true;
		LoadingScript.pendingLoadLevel = 4;
		Application.LoadLevel(2);
	}

	public static void StartTutorial()
	{
		LoadingScript.pendingLoadLevel = 3;
		Application.LoadLevel(2);
	}

	/// <summary>
	/// Order matters here: SlotPositions and the group arrays are set before any Player is made,
	/// the stage is chosen before PrepareStage, and CharacterView is built only after the team is
	/// in Players.
	/// </summary>
	public void Initialize()
	{
		gameData = GameData.GetInstance();
		if (!gameData.GetHasLoadBefore())
		{
			gameData.SetLoadBefore();
		}
		Prefabs = new PrefabStore();
		touchInput = TouchInput.GetSingletonInstance();

		mainCam = Camera.main;
		theCameraTran = mainCam.transform;
		cameraAnimation = theCameraTran.animation;
		cameraShakeState = cameraAnimation[HASH_TWEEN_ANIM_SHAKE];
		CameraPivot = GameObject.Find("CameraPivot").transform;
		MainCamera = GameObject.Find("PortraitCamera").camera;
		MainCamera.enabled = false;

		CurrentStage = GameObject.Find("Stage").transform;
		stageTemplate = UnityEngine.Object.Instantiate(CurrentStage.gameObject) as GameObject;
		stageTemplate.SetActive(false);
		backgroundRoot = GameObject.Find("Background").transform;
		farBackground = GameObject.Find("FarBackground").transform;
		stageOverlay = GameObject.Find("StageOverlay").transform;
		fadeCover = GameObject.Find("Fader").transform;
		introFrame = GameObject.Find("DialogFrame").transform;
		introStroke = introFrame.Find("stroke");
		strokeStart = introStroke.localPosition;
		introHiddenPos = introHiddenPoses[0];
		introFrame.position = introHiddenPos;
		GameUtil.SetActive(introFrame, false);
		bannerTran = GameObject.Find("Banner").transform;
		bannerText = bannerTran.GetComponent<TextMesh>();
		bannerTran.renderer.enabled = false;
		guideTran = GameObject.Find("Guide").transform;
		markerTran = GameObject.Find("Marker").transform;
		markerRenderer = markerTran.renderer;
		markerRenderer.enabled = false;
		infoRenderer = GameObject.Find("Hint").renderer;
		infoRenderer.enabled = false;
		infoTextA = GameObject.Find("WaveText").GetComponent<TextMesh>();
		infoTextB = GameObject.Find("ScoreText").GetComponent<TextMesh>();

		coinTran = GameObject.Find("CoinGain").transform;
		coinStart = coinTran.localPosition;
		coinText = coinTran.GetComponent<TextMesh>();
		coinShadow = coinTran.Find("shadow").GetComponent<TextMesh>();
		coinText.renderer.enabled = false;
		coinShadow.renderer.enabled = false;
		itemTran = GameObject.Find("ItemGain").transform;
		itemStart = itemTran.localPosition;
		itemText = itemTran.GetComponent<TextMesh>();
		itemShadow = itemTran.Find("shadow").GetComponent<TextMesh>();
		itemText.renderer.enabled = false;
		itemShadow.renderer.enabled = false;

		// Three ability slots, each with an icon, a frame and a counter, all hidden at start.
		for (int index = 0; index < 3; index++)
		{
			slotIcons[index] = GameObject.Find("Slot" + index).transform;
			slotRenderers[index] = slotIcons[index].renderer;
			slotRenderers[index].enabled = false;
			slotFrames[index] = GameObject.Find("SlotFrame" + index).transform;
			slotCounters[index] = slotIcons[index].Find("counter").gameObject.AddComponent<CountMesh>();
			slotCounters[index].HideRenderer();
		}
		extraIcon = GameObject.Find("ExtraSlot").transform;
		extraRenderer = extraIcon.renderer;
		extraRenderer.enabled = false;

		// One level bar pair and one name label per Players entry, all indexed alike.
		levelBars = new Transform[Players.Length];
		levelBarBacks = new Transform[Players.Length];
		for (int index = 0; index < Players.Length; index++)
		{
			levelBars[index] = GameObject.Find("LevelBar" + index).transform;
			levelBarBacks[index] = GameObject.Find("LevelBarBack" + index).transform;
			levelBars[index].renderer.enabled = false;
			levelBarBacks[index].renderer.enabled = false;
			labelTrans[index] = GameObject.Find("Name" + index).transform;
			labelRenderers[index] = labelTrans[index].renderer;
			labelTexts[index] = labelTrans[index].GetComponent<TextMesh>();
		}

		for (int index = 0; index < marches.Length; index++)
		{
			GameUtil.SetupMusic(Owner.gameObject, marches, index, MUSIC_NAMES[index]);
		}

		// These three fields hold the field bounds that ClampToField and the field tests read:
		// PlayerSpacing is the half width in x, EnemySpacing the near z and CameraHeight the far
		// z.
		PlayerSpacing = FIELD_HALF_WIDTH;
		EnemySpacing = FIELD_NEAR_Z;
		CameraHeight = FIELD_FAR_Z;
		// Four hero places; a Player's slotIndex indexes this array.
		SlotPositions[0] = new Vector3(-3f, 0f, 0.7f);
		SlotPositions[1] = new Vector3(-4f, 0f, 1.7f);
		SlotPositions[2] = new Vector3(-4f, 0f, -0.3f);
		SlotPositions[3] = new Vector3(-5f, 0f, 0.7f);
		for (int group = 0; group < 3; group++)
		{
			PlayerGroups[group] = new Player[Players.Length];
			EnemyGroups[group] = new Enemy[Enemies.Length];
		}

		// When gameData.IsDirty the stage comes through the ArenaStates entry at LastLevel;
		// otherwise LastLevel indexes Stages directly.
		if (gameData.IsDirty)
		{
			arena = gameData.ArenaStates[gameData.LastLevel];
			stage = gameData.Stages[arena.StageId];
		}
		else
		{
			stage = gameData.Stages[gameData.LastLevel];
		}
		// waveCount is the number of waves before the first null entry, e.g. Waves {w0, w1, null}
		// gives 2.
		waveCount = 0;
		while (waveCount < stage.Waves.Length && stage.Waves[waveCount] != null)
		{
			waveCount++;
		}
		waveIndex = 0;
		wave = stage.Waves[0];
		PrepareStage();

		// Members set to -1 are skipped, so slot indexes stay compact: a team of {3, -1, 5} fills
		// slots 0 and 1. Each player starts ENTRANCE_DISTANCE left of its slot, e.g. slot 0 at x
		// -3 starts at x -6.
		for (int index = 0; index < GameData.TeamCount; index++)
		{
			int memberId = gameData.Team[index];
			if (memberId == -1)
			{
				continue;
			}
			Occupation character = gameData.Occupations[memberId];
			GameObject unit = CreateUnit(character);
			Player player = unit.AddComponent<Player>();
			player.slotIndex = PlayerCount;
			player.Initialize();
			player.Initialize(character);
			unit.transform.position = SlotPositions[PlayerCount] - new Vector3(ENTRANCE_DISTANCE, 0f, 0f);
			Players[PlayerCount++] = player;
		}
		RebuildGroups();

		StopMotion = (UnityEngine.Object.Instantiate(Prefabs.stopMotionTrans.gameObject) as GameObject).AddComponent<StopMotionEffect>();
		characterView = new CharacterView(this);
		if (gameData.IsTutorial)
		{
			introSequence = new IntroSequence(this);
		}
	}

	public void Start()
	{
		UpdateCameraBounds();
		RefreshHud();
		SortRenderOrder();
		Owner.StartCoroutine(EntranceRoutine());
	}

	public void Update()
	{
		// Characters update every frame, but input, ability starts and turn checks wait while
		// IsBusy; render order is sorted last so it follows this frame's moves.
		UpdateCharacters();
		if (!IsBusy)
		{
			HandleInput();
			UpdateAbilities();
			CheckTurn();
		}
		SortRenderOrder();
	}

	public void OnApplicationPause(bool pause)
	{
		// Saves only when the app goes to the background; resuming does nothing.
		if (pause)
		{
			gameData.Save();
		}
	}

	public void OnApplicationQuit()
	{
		gameData.Save();
	}

	/// <summary>
	/// Keeps a body of the given radius inside the field. With half width 6, near z -1 and radius
	/// 0.5, x 7 becomes 5.5 and z -2 becomes -0.5.
	/// </summary>
	public Vector3 ClampToField(Vector3 position, float radius)
	{
		position.x = Mathf.Clamp(position.x, -PlayerSpacing + radius, PlayerSpacing - radius);
		position.z = Mathf.Clamp(position.z, EnemySpacing + radius, CameraHeight - radius);
		return position;
	}

	/// <summary>
	/// IsInField and IsOutOfField test x only. In-field needs the whole body inside, out-of-field
	/// needs it wholly past the edge, so a body across the edge is neither.
	/// </summary>
	public bool IsInField(Vector3 position, float radius)
	{
		return Mathf.Abs(position.x) <= PlayerSpacing - radius;
	}

	public bool IsOutOfField(Vector3 position, float radius)
	{
		return Mathf.Abs(position.x) - radius > PlayerSpacing;
	}

	/// <summary>
	/// Measured from the camera's x, not from the field's center.
	/// </summary>
	public bool IsOnScreen(Vector3 position, float size)
	{
		return Mathf.Abs(position.x - theCameraTran.position.x) - size < PlayerSpacing;
	}

	public bool IsAtEdge(Vector3 position, float margin)
	{
		return Mathf.Abs(position.x) >= PlayerSpacing - margin;
	}

	/// <summary>
	/// Compares squared distances, so range is squared too; a negative range means no limit. With a
	/// null from, every distance is 0 and the first targetable character wins, since only a
	/// strictly smaller distance replaces the pick.
	/// </summary>
	public static CharBase FindNearest(CharBase[] group, int count, bool isMelee, Transform from, float range)
	{
		CharBase found = null;
		float nearest = float.MaxValue;
		for (int index = 0; index < count; index++)
		{
			CharBase character = group[index];
			if (!IsTargetable(character, isMelee, false))
			{
				continue;
			}
			float distance = 0f;
			if (from != null)
			{
				distance = (character.aligned.position - from.position).sqrMagnitude;
			}
			if (range >= 0f && distance > range * range)
			{
				continue;
			}
			if (distance < nearest)
			{
				nearest = distance;
				found = character;
			}
		}
		return found;
	}

	/// <summary>
	/// Unlike FindNearest, from must be set. A character behind (smaller x than from) gets
	/// FAR_DISTANCE added, so any one ahead beats any one behind, yet one behind is still picked
	/// when none is ahead.
	/// </summary>
	public static CharBase FindNearestAhead(CharBase[] group, int count, bool isMelee, Transform from, float range, bool frontOnly)
	{
		CharBase found = null;
		float nearest = float.MaxValue;
		for (int index = 0; index < count; index++)
		{
			CharBase character = group[index];
			if (!IsTargetable(character, isMelee, frontOnly))
			{
				continue;
			}
			Vector3 offset = character.aligned.position - from.position;
			float distance = offset.sqrMagnitude;
			if (range >= 0f && distance > range * range)
			{
				continue;
			}
			if (offset.x < 0f)
			{
				distance += FAR_DISTANCE;
			}
			if (distance < nearest)
			{
				nearest = distance;
				found = character;
			}
		}
		return found;
	}

	/// <summary>
	/// Only characters that CharBase.IsInFront accepts for the viewer count, and the viewer's own
	/// isMelee decides the melee-slot test.
	/// </summary>
	public static CharBase FindNearestTo(CharBase[] group, int count, CharBase viewer)
	{
		CharBase found = null;
		float nearest = float.MaxValue;
		for (int index = 0; index < count; index++)
		{
			CharBase character = group[index];
			if (!IsTargetable(character, viewer.isMelee, false) || !CharBase.IsInFront(character, viewer))
			{
				continue;
			}
			float distance = (character.aligned.position - viewer.aligned.position).sqrMagnitude;
			if (distance < nearest)
			{
				nearest = distance;
				found = character;
			}
		}
		return found;
	}

	/// <summary>
	/// Ranks by hp over maxHp, so a 50/100 unit and a 100/200 unit tie and the earlier one stays;
	/// the first targetable character seeds best, so its start value of 0 does not matter.
	/// </summary>
	public static CharBase FindByHp(CharBase[] group, int count, bool highest, bool frontOnly)
	{
		CharBase found = null;
		float best = 0f;
		for (int index = 0; index < count; index++)
		{
			CharBase character = group[index];
			if (!IsTargetable(character, false, frontOnly))
			{
				continue;
			}
			float ratio = character.hp / character.maxHp;
			if (found == null || (highest ? ratio > best : ratio < best))
			{
				best = ratio;
				found = character;
			}
		}
		return found;
	}

	/// <summary>
	/// Two passes: count the targetable characters and pick one uniformly, then walk again counting
	/// down to it. E.g. targetable at 0, 2 and 4 with pick 1 returns group[2]. Null when none is
	/// targetable.
	/// </summary>
	public static CharBase FindRandom(CharBase[] group, int count, bool frontOnly)
	{
		int candidates = 0;
		for (int index = 0; index < count; index++)
		{
			if (IsTargetable(group[index], false, frontOnly))
			{
				candidates++;
			}
		}
		if (candidates == 0)
		{
			return null;
		}
		int pick = UnityEngine.Random.Range(0, candidates);
		for (int index = 0; index < count; index++)
		{
			if (IsTargetable(group[index], false, frontOnly) && pick-- == 0)
			{
				return group[index];
			}
		}
		return null;
	}

	/// <summary>
	/// Shifts the tail down one place and clears the freed last slot, keeping order. E.g. count 4
	/// and index 1: entries 2 and 3 move to 1 and 2, slot 3 becomes null and count is 3.
	/// </summary>
	public static void RemoveAt(CharBase[] list, ref int count, int index)
	{
		count--;
		for (int next = index; next < count; next++)
		{
			list[next] = list[next + 1];
		}
		list[count] = null;
	}

	/// <summary>
	/// The character is taken out of whichever lists hold it. Score grows only for one removed from
	/// Enemies with hp at or below zero, so an enemy leaving alive scores nothing.
	/// </summary>
	public void RemoveCharacter(CharBase character)
	{
		RemoveFrom(Players, ref PlayerCount, character);
		if (RemoveFrom(Enemies, ref DialogProgress, character) && character.hp <= 0f)
		{
			score++;
		}
		RemoveFrom(Pets, ref PetCount, character);
		RemoveFrom(CharBases, ref CharBaseCount, character);
		RebuildGroups();
		RefreshHud();
	}

	/// <summary>
	/// Each character in each list is told to forget this one, so none keeps it as a target.
	/// </summary>
	public void ClearTargetsOn(CharBase character)
	{
		if (TargetPlayer == character)
		{
			TargetPlayer = null;
		}
		ForgetIn(Players, PlayerCount, character);
		ForgetIn(Pets, PetCount, character);
		ForgetIn(Enemies, DialogProgress, character);
		ForgetIn(CharBases, CharBaseCount, character);
	}

	/// <summary>
	/// Starts at most one ability: the first instant-cast one matching the event (before an attack,
	/// melee or ranged; after an attack, kind four; on being hit, kind five). Nothing starts while
	/// IsTurnActive or when the actor can't be commanded.
	/// </summary>
	public void ReportAction(CharBase actor, CharBase target, bool beforeAttack, bool afterAttack, bool beingHit)
	{
		if (IsTurnActive || !actor.CanBeCommanded())
		{
			return;
		}
		for (int index = 0; index < actor.abilityNum; index++)
		{
			Ability ability = actor.iAbs[index];
			if (!ability.isInstantCast)
			{
				continue;
			}
			if (beforeAttack && ability.IsMeleeOrRanged() || afterAttack && ability.IsKindFour() || beingHit && ability.IsKindFive())
			{
				Owner.StartCoroutine(AbilityLoopRoutine(actor, index));
				return;
			}
		}
	}

	/// <summary>
	/// Returns null when Enemies is full. The unit id picks the script class, spawnKind -1 keeps
	/// the preset's kind, and a null position leaves the prefab's own; the enemy is in the list and
	/// the groups before Spawn runs.
	/// </summary>
	public Enemy SpawnEnemy(int enemyId, int spawnKind, Vector3? position)
	{
		if (DialogProgress == Enemies.Length)
		{
			return null;
		}
		CharacterPreset preset = gameData.Presets[enemyId];
		GameObject unit = CreateUnit(preset);
		Enemy enemy;
		switch (gameData.UnitIds[enemyId])
		{
		case "LIL":
			enemy = unit.AddComponent<Lilia>();
			break;
		case "DRK":
			enemy = unit.AddComponent<DrKnox>();
			break;
		case "ECC":
			enemy = unit.AddComponent<EvilChief>();
			break;
		default:
			enemy = unit.AddComponent<Enemy>();
			break;
		}
		enemy.Initialize();
		enemy.Initialize(preset);
		if (spawnKind != -1)
		{
			enemy.EnemyKind = spawnKind;
		}
		if (position.HasValue)
		{
			unit.transform.position = ClampToField(position.Value, enemy.bodyRadius);
		}
		Enemies[DialogProgress++] = enemy;
		RebuildGroups();
		enemy.Spawn();
		return enemy;
	}

	/// <summary>
	/// Returns null when Pets is full. The pet takes its owner's side and gets lifeTime as its
	/// cooldown, and y is flattened before clamping. Pets are not put in the groups.
	/// </summary>
	public Pet SummonPartner(CharBase owner, int partnerId, Vector3 position, float lifeTime)
	{
		if (PetCount == Pets.Length)
		{
			return null;
		}
		CharacterConfig config = gameData.Pets[partnerId];
		GameObject unit = CreateUnit(config);
		Pet pet = unit.AddComponent<Pet>();
		pet.isHero = owner.isHero;
		pet.owner = owner;
		pet.cooldown = lifeTime;
		pet.Initialize();
		pet.Initialize(config);
		position.y = 0f;
		unit.transform.position = ClampToField(position, pet.bodyRadius);
		Pets[PetCount++] = pet;
		return pet;
	}

	public IEnumerator SwitchActivePlayer(bool clearFirst, bool unlock)
	{
		return HideSlotsRoutine(clearFirst, unlock);
	}

	public IEnumerator UpdateSelection()
	{
		return ShowSlotsRoutine();
	}

	/// <summary>
	/// With TargetPlayer set to the active player, the next tapped player becomes its allyTarget
	/// instead of being selected (see SelectPlayer).
	/// </summary>
	public void ClearSelection()
	{
		TargetPlayer = ActivePlayer;
		Owner.StartCoroutine(HideSlotsRoutine(true, true));
	}

	/// <summary>
	/// Gathers the listed characters up to MAX_RENDERED and insertion-sorts them by sortOrder, then
	/// larger z first; the sort is stable, so ties keep list order. Each gets a renderQueue of
	/// EventIdFifth plus its rank, so later ranks draw after earlier ones.
	/// </summary>
	public void SortRenderOrder()
	{
		int count = 0;
		count = CollectRendered(Players, PlayerCount, count);
		count = CollectRendered(Pets, PetCount, count);
		count = CollectRendered(Enemies, DialogProgress, count);
		count = CollectRendered(CharBases, CharBaseCount, count);
		for (int index = 1; index < count; index++)
		{
			CharBase character = sortedCharacters[index];
			int slot = index;
			while (slot > 0 && IsDrawnBefore(character, sortedCharacters[slot - 1]))
			{
				sortedCharacters[slot] = sortedCharacters[slot - 1];
				slot--;
			}
			sortedCharacters[slot] = character;
		}
		for (int index = 0; index < count; index++)
		{
			allRendered[index] = sortedCharacters[index].activeRenderer;
			allRendered[index].material.renderQueue = EventIdFifth + index;
			// Emptied so the buffer holds no references between calls.
			sortedCharacters[index] = null;
		}
	}

	public void Shake()
	{
		// Stopping first restarts the shake from its start even when it is already playing.
		cameraAnimation.Stop(HASH_TWEEN_ANIM_SHAKE);
		cameraAnimation.Play(HASH_TWEEN_ANIM_SHAKE);
	}

	public void BeginFocus()
	{
		IsCameraShaking = true;
	}

	/// <summary>
	/// Steps the shake state's time by hand; IsCameraShaking goes false once that time reaches the
	/// clip length.
	/// </summary>
	public void AdvanceFocus(float delta)
	{
		if (IsCameraShaking)
		{
			cameraShakeState.time += delta;
			IsCameraShaking = cameraShakeState.time < cameraShakeState.length;
		}
	}


	// The names the bosses (Boss.cs and its subclasses) use for the director's members. playerCount is the
	// number of fighters on the boss's side (Enemies, counted by DialogProgress): a boss's last scene ends and
	// the Evil Chief's smoke mode starts when he stands alone; Lilia holds and Dr Knox runs while others stand.
	public int playerCount
	{
		get { return DialogProgress; }
	}

	public bool combat
	{
		get { return IsTurnActive; }
	}

	public float arenaHalfWidth
	{
		get { return PlayerSpacing; }
	}

	// the field's z bounds as the bosses use them: they step in from the near one by subtracting, from the far one by adding
	public float arenaNearZ
	{
		get { return CameraHeight; }
	}

	public float arenaFarZ
	{
		get { return EnemySpacing; }
	}

	public MonoBehaviour runner
	{
		get { return Owner; }
	}

	/// <summary>
	/// A boss may act only outside a turn and when its own CanUseAbility allows.
	/// </summary>
	public bool CanAct(CharBase unit)
	{
		return !IsTurnActive && unit.CanUseAbility();
	}

	// Boss.cs asks this of a boss running off after its last scene: it leaves the battle once out of the field.
	public bool IsActivePlayerNearby(Vector3 position, float radius)
	{
		return IsOutOfField(position, radius);
	}

	/// <summary>
	/// Returns the routine without starting it; the caller must run it.
	/// </summary>
	public IEnumerator IdolEventSequence(int index, CharBase unit)
	{
		return AbilityLoopRoutine(unit, index);
	}

	// the boss's last scene is over: it goes on (runs off the field)
	public void FinishBossCutscene(Boss boss, string bossId)
	{
		boss.Activate();
	}

	public Enemy SpawnUnit(int unitId, int spawnKind, Vector3 position)
	{
		return SpawnEnemy(unitId, spawnKind, position);
	}

	// an enemy that left the field (despawned by an ability) comes back into the director's list
	public void ReturnUnit(Enemy unit)
	{
		Enemies[DialogProgress++] = unit;
		if (unit.hitCollider != null)
		{
			unit.hitCollider.enabled = true;
		}
		RebuildGroups();
	}
	#endregion

	#region PRIVATE METHODS

	/// <summary>
	/// Loads the config's prefab from Resources and names the instance after the character; no
	/// component is added here.
	/// </summary>
	public GameObject CreateUnit(CharacterConfig config)
	{
		GameObject unit = UnityEngine.Object.Instantiate(Resources.Load(config.PrefabPath)) as GameObject;
		unit.name = config.CharacterName;
		return unit;
	}

	/// <summary>
	/// A melee attacker may only pick a character with a free melee place (attackerCount under
	/// maxMeleeAttackers); frontOnly keeps out those that have not entered the field.
	/// </summary>
	private static bool IsTargetable(CharBase character, bool isMelee, bool frontOnly)
	{
		if (character.IsUntargetable())
		{
			return false;
		}
		if (frontOnly && !character.enteredField)
		{
			return false;
		}
		return !isMelee || character.attackerCount < character.maxMeleeAttackers;
	}

	/// <summary>
	/// True when found and removed; only the first match is taken out.
	/// </summary>
	private static bool RemoveFrom(CharBase[] list, ref int count, CharBase character)
	{
		for (int index = 0; index < count; index++)
		{
			if (list[index] == character)
			{
				RemoveAt(list, ref count, index);
				return true;
			}
		}
		return false;
	}

	private static void ForgetIn(CharBase[] list, int count, CharBase character)
	{
		for (int index = 0; index < count; index++)
		{
			list[index].ForgetCharacter(character);
		}
	}

	/// <summary>
	/// Group 0 holds everyone on a side, group 1 the melee and group 2 the rest. It is rebuilt from
	/// scratch, so the sizes must be zeroed first.
	/// </summary>
	private void RebuildGroups()
	{
		for (int group = 0; group < 3; group++)
		{
			PlayerGroupSizes[group] = 0;
			EnemyGroupSizes[group] = 0;
		}
		for (int index = 0; index < PlayerCount; index++)
		{
			AddToGroups(PlayerGroups, PlayerGroupSizes, Players[index]);
		}
		for (int index = 0; index < DialogProgress; index++)
		{
			AddToGroups(EnemyGroups, EnemyGroupSizes, Enemies[index]);
		}
	}

	private static void AddToGroups(CharBase[][] groups, int[] sizes, CharBase character)
	{
		groups[0][sizes[0]++] = character;
		int line = character.isMelee ? 1 : 2;
		groups[line][sizes[line]++] = character;
	}

	/// <summary>
	/// Appends one list after those already collected and stops at MAX_RENDERED, so characters past
	/// the cap get no new render order.
	/// </summary>
	private int CollectRendered(CharBase[] list, int count, int collected)
	{
		for (int index = 0; index < count && collected < MAX_RENDERED; index++)
		{
			sortedCharacters[collected++] = list[index];
		}
		return collected;
	}

	/// <summary>
	/// Lower sortOrder comes first; on a tie the one farther back (larger z) comes first.
	/// </summary>
	private static bool IsDrawnBefore(CharBase character, CharBase other)
	{
		if (character.sortOrder != other.sortOrder)
		{
			return character.sortOrder < other.sortOrder;
		}
		return character.aligned.position.z > other.aligned.position.z;
	}

	// From the last to the first, reading the count again each step: an update may remove characters.
	private void UpdateGroup(CharBase[] group, ref int count)
	{
		for (int index = count - 1; index >= 0; index--)
		{
			if (index < count)
			{
				UpdateCharacter(group[index]);
			}
		}
	}

	private void UpdateCharacters()
	{
		UpdateGroup(Players, ref PlayerCount);
		UpdateGroup(Pets, ref PetCount);
		UpdateGroup(Enemies, ref DialogProgress);
		UpdateGroup(CharBases, ref CharBaseCount);
		// AllCharacters is walked from the end so RemoveAt leaves the unvisited entries in place;
		// one with no ability running is removed and destroyed.
		for (int index = AllCharacters.Count - 1; index >= 0; index--)
		{
			CharBase character = AllCharacters[index];
			character.UpdateStatus();
			if (!character.HasRunningAbility())
			{
				AllCharacters.RemoveAt(index);
				character.DestroySelf();
			}
		}
	}

	private static void UpdateCharacter(CharBase character)
	{
		character.UpdateCooldown();
		character.UpdateStatus();
	}

	/// <summary>
	/// Each commandable enemy starts at most one ability per frame: the first instant-cast one that
	/// can start.
	/// </summary>
	private void UpdateAbilities()
	{
		if (IsTurnActive)
		{
			return;
		}
		for (int index = 0; index < DialogProgress; index++)
		{
			Enemy enemy = Enemies[index];
			if (!enemy.CanBeCommanded())
			{
				continue;
			}
			for (int slot = 0; slot < enemy.abilityNum; slot++)
			{
				Ability ability = enemy.iAbs[slot];
				// a boss keeps the abilities of its rotation (isSelectable) for its own turns
				if (ability.isInstantCast && ability.CanStart() && !(enemy is Boss && ability.isSelectable))
				{
					Owner.StartCoroutine(AbilityLoopRoutine(enemy, slot));
					break;
				}
			}
		}
	}

	/// <summary>
	/// Nothing is checked during a turn or while the dialog is up. With no players left the result
	/// runs, once the battle is over BattleRoutine runs, and when an enemy wave is cleared the next
	/// one is chosen.
	/// </summary>
	private void CheckTurn()
	{
		if (IsTurnActive || IsDialogActive)
		{
			return;
		}
		if (PlayerCount == 0)
		{
			Owner.StartCoroutine(ResultRoutine());
		}
		else if (IsBattleOver)
		{
			Owner.StartCoroutine(BattleRoutine());
		}
		else if (IsEnemyTurn && DialogProgress == 0)
		{
			IsEnemyTurn = false;
			// With IsDirty the waves repeat without end: waveIndex keeps growing and the modulo
			// wraps it, e.g. waveCount 3 and waveIndex 4 give wave 1. Otherwise TurnRoutine brings
			// the next wave, and after the last one the battle is over.
			if (gameData.IsDirty)
			{
				waveIndex++;
				wave = stage.Waves[waveIndex % waveCount];
				BeginNextTurn();
			}
			else if (waveIndex + 1 < waveCount)
			{
				Owner.StartCoroutine(TurnRoutine());
			}
			else
			{
				wave = null;
				IsBattleOver = true;
			}
		}
	}

	/// <summary>
	/// Escape leaves through a fade, except in the tutorial. Only the first touch is read. A tap
	/// reaches OnTouch only if its ray hits a collider within FAR_DISTANCE while input is unlocked,
	/// no turn runs and no dialog is up.
	/// </summary>
	private void HandleInput()
	{
		if (Input.GetKeyDown(KeyCode.Escape) && !gameData.IsTutorial)
		{
			Owner.StartCoroutine(StartFadeRoutine());
			return;
		}
		touchInput.InspectTouch(true);
		int count = Mathf.Min(touchInput.touchFingerCnt, 1);
		for (int index = 0; index < count; index++)
		{
			if (touchInput.touchFingers[index] != 1)
			{
				continue;
			}
			int fingerId;
			Vector2 point;
			touchInput.GetTouchFingerInfo(index, out fingerId, out point);
			Ray ray = mainCam.ScreenPointToRay(point);
			RaycastHit hit;
			if (!Physics.Raycast(ray, out hit, FAR_DISTANCE))
			{
				continue;
			}
			if (!IsInputLocked && !IsTurnActive && !IsDialogActive)
			{
				OnTouch(hit.transform, hit.point);
			}
		}
	}

	/// <summary>
	/// Priority: ability slot icons, then players, then enemies. A tap on anything else sends the
	/// active player, with its target dropped, to the ground point clamped into the field.
	/// </summary>
	private void OnTouch(Transform touched, Vector3 point)
	{
		for (int index = 0; index < 3; index++)
		{
			if (touched == slotIcons[index])
			{
				UseAbility(index);
				return;
			}
		}
		for (int index = 0; index < PlayerCount; index++)
		{
			if (touched == Players[index].aligned)
			{
				SelectPlayer(Players[index]);
				return;
			}
		}
		for (int index = 0; index < DialogProgress; index++)
		{
			if (touched == Enemies[index].aligned)
			{
				AttackEnemy(Enemies[index]);
				return;
			}
		}
		if (ActivePlayer != null)
		{
			point.y = 0f;
			Vector3 destination = ClampToField(point, ActivePlayer.bodyRadius);
			ActivePlayer.SetTarget(null);
			ActivePlayer.MoveToPosition(ref destination, false);
			ShowMarker(destination);
		}
	}

	/// <summary>
	/// Inactive players are ignored. While TargetPlayer is set, the tap only names its ally and
	/// selection does not change.
	/// </summary>
	private void SelectPlayer(Player player)
	{
		if (!player.ACTIVE)
		{
			return;
		}
		if (TargetPlayer != null)
		{
			TargetPlayer.allyTarget = player;
			TargetPlayer = null;
			return;
		}
		ActivePlayer = player;
		player.Select();
		RefreshSelection();
		Owner.StartCoroutine(ShowSlotsRoutine());
	}

	private void AttackEnemy(Enemy enemy)
	{
		if (ActivePlayer == null || !enemy.ACTIVE)
		{
			return;
		}
		ActivePlayer.SetTarget(enemy);
		ShowMarker(enemy.aligned.position);
	}

	/// <summary>
	/// Nothing starts while ActiveOperations is above zero, for an empty slot, for one that isn't
	/// instant-cast, or when the player can't be commanded.
	/// </summary>
	private void UseAbility(int index)
	{
		if (ActivePlayer == null || ActiveOperations > 0)
		{
			return;
		}
		Ability ability = ActivePlayer.iAbs[index];
		if (ability == null || !ability.isInstantCast || !ActivePlayer.CanBeCommanded())
		{
			return;
		}
		Owner.StartCoroutine(AbilityLoopRoutine(ActivePlayer, index));
	}

	private void ShowMarker(Vector3 position)
	{
		markerTran.position = position;
		markerRenderer.enabled = true;
	}

	private void PrepareStage()
	{
		stageScale = CurrentStage.localScale.x;
		hasOverlay = stageOverlay.gameObject.activeSelf;
		UpdateCameraBounds();
	}

	/// <summary>
	/// Moves waveIndex and wave on, then clones stageTemplate as an active object named like the
	/// current stage.
	/// </summary>
	private GameObject SpawnNextStage()
	{
		waveIndex++;
		wave = stage.Waves[waveIndex];
		GameObject next = UnityEngine.Object.Instantiate(stageTemplate) as GameObject;
		next.name = CurrentStage.name;
		next.SetActive(true);
		return next;
	}

	/// <summary>
	/// Spawns the current wave's enemies at their prefab positions with their presets' kinds;
	/// SpawnEnemy makes none once Enemies is full. Then the enemy turn is flagged, no turn is
	/// active and input is unlocked.
	/// </summary>
	private void BeginNextTurn()
	{
		int[] enemyIds = wave.EnemyIds;
		for (int index = 0; index < enemyIds.Length; index++)
		{
			SpawnEnemy(enemyIds[index], -1, null);
		}
		IsEnemyTurn = true;
		IsTurnActive = false;
		IsInputLocked = false;
		RefreshHud();
	}

	private void ResetTurnState()
	{
		TargetPlayer = null;
		LockControls(true, true);
		Owner.StartCoroutine(HideSlotsRoutine(true, true));
	}

	private void CloseMenus()
	{
		infoRenderer.enabled = false;
	}

	/// <summary>
	/// Name labels show only for existing players and only while not busy. The info text is a kill
	/// count when IsDirty, otherwise e.g. "Wave 2/3" for waveIndex 1 of 3.
	/// </summary>
	private void RefreshHud()
	{
		for (int index = 0; index < labelTrans.Length; index++)
		{
			bool shown = index < PlayerCount && !IsBusy;
			labelRenderers[index].enabled = shown;
			if (shown)
			{
				labelTexts[index].text = Players[index].characterInformation.CharacterName;
			}
		}
		if (gameData.IsDirty)
		{
			infoTextA.text = "";
			infoTextB.text = "Kills: " + score;
		}
		else
		{
			infoTextA.text = "Wave " + (waveIndex + 1) + "/" + waveCount;
			infoTextB.text = "";
		}
	}

	/// <summary>
	/// The banner pops from zero scale with an elastic ease over 0.3 seconds.
	/// </summary>
	private void ShowBanner(bool shown)
	{
		IsResultShown = shown;
		bannerText.text = stage.Name;
		bannerTran.renderer.enabled = shown;
		if (shown)
		{
			bannerTran.localScale = Vector3.zero;
			iTween.ScaleTo(bannerTran.gameObject, iTween.Hash(
				"scale", Vector3.one,
				"time", 0.3f,
				"easetype", iTween.EaseType.easeOutElastic
				));
		}
	}

	private void ShowHint(int index)
	{
		infoRenderer.material.mainTextureOffset = badgeGrid.GetCoord(index);
		infoRenderer.enabled = true;
	}

	private void ShowCoinGain(int amount, float scale, float time)
	{
		coinText.text = "+" + amount;
		coinShadow.text = coinText.text;
		coinText.renderer.enabled = true;
		coinShadow.renderer.enabled = true;
		PopUp(coinTran, coinStart, scale, time);
	}

	/// <summary>
	/// A null item shows nothing.
	/// </summary>
	private void ShowItemGain(ItemData item, float scale, float time)
	{
		if (item == null)
		{
			return;
		}
		itemText.text = item.ItemName;
		itemShadow.text = itemText.text;
		itemText.renderer.enabled = true;
		itemShadow.renderer.enabled = true;
		PopUp(itemTran, itemStart, scale, time);
	}

	private void PopUp(Transform popup, Vector3 start, float scale, float time)
	{
		popup.localPosition = start;
		popup.localScale = Vector3.zero;
		iTween.ScaleTo(popup.gameObject, iTween.Hash(
			"scale", Vector3.one * scale,
			"time", time,
			"easetype", iTween.EaseType.easeOutElastic
			));
	}

	/// <summary>
	/// E.g. camera x 2, half width 6 and stage scale 1.5 give a right bound of 11.
	/// </summary>
	private void UpdateCameraBounds()
	{
		RightBoundX = theCameraTran.position.x + PlayerSpacing * stageScale;
	}

	private void SetWalkSpeed(float factor, bool ignoreMoveSpeed)
	{
		for (int index = 0; index < PlayerCount; index++)
		{
			Players[index].SetWalkSpeed(factor, ignoreMoveSpeed);
		}
		for (int index = 0; index < PetCount; index++)
		{
			Pets[index].SetWalkSpeed(factor, ignoreMoveSpeed);
		}
	}

	/// <summary>
	/// Does nothing when music is off, and nowPlaying then keeps its old value.
	/// </summary>
	private void PlayMusic(int index)
	{
		if (!gameData.IsMusicOn)
		{
			return;
		}
		nowPlaying = index;
		marches[index].volume = musicVolume;
		marches[index].Play();
	}

	private void StopMusic(int index)
	{
		marches[index].Stop();
	}

	private void LockControls(bool locked, bool hideMarker)
	{
		IsInputLocked = locked;
		if (hideMarker)
		{
			markerRenderer.enabled = false;
		}
	}

	private void HideCommandMenu()
	{
		for (int index = 0; index < slotFrames.Length; index++)
		{
			slotFrames[index].renderer.enabled = false;
		}
		CloseMenus();
	}

	private void ClearTarget()
	{
		ActivePlayer = null;
	}

	private void RefreshSelection()
	{
		for (int index = 0; index < PlayerCount; index++)
		{
			Player player = Players[index];
			if (player.selectMesh != null)
			{
				player.selectMesh.enabled = player == ActivePlayer;
			}
		}
	}

	/// <summary>
	/// Labels shrink over ShortWaitSeconds, and their renderers go off after the same wait.
	/// </summary>
	private IEnumerator HidePortraitRoutine()
	{
		for (int index = 0; index < labelTrans.Length; index++)
		{
			iTween.ScaleTo(labelTrans[index].gameObject, iTween.Hash(
				"scale", Vector3.zero,
				"time", ShortWaitSeconds
				));
		}
		yield return new WaitForSeconds(ShortWaitSeconds);
		for (int index = 0; index < labelTrans.Length; index++)
		{
			labelRenderers[index].enabled = false;
		}
	}

	private IEnumerator HideTargetRoutine()
	{
		return HideRendererRoutine();
	}

	/// <summary>
	/// In the tutorial IsTurnActive is left as it is.
	/// </summary>
	private void OnDialogFinished()
	{
		if (!gameData.IsTutorial)
		{
			IsTurnActive = false;
		}
		RefreshHud();
	}

	private void LeaveBattle()
	{
		LoadingScript.pendingLoadLevel = 4;
		Application.LoadLevel(2);
	}

	#endregion
}
}
