/*
 * Drives the town menu scene. At start it loads the game tables from CSV assets and finds the
 * scene's interface objects. It clones shared text, frame and arrow objects, and gives tappable
 * meshes colliders and Puncher components. The screens are separate roots (town menu, equipment,
 * load/save, map, recruit, shop, team, trainer) that ChangeProperty slides in and out one at a
 * time, recording the visible root in currentPropertyObj. Each frame Update raycasts the first
 * touch, sends it to that screen's handler, and runs drag-and-drop on the equipment screen. The
 * sceneIsTransitioning counter, raised by fade and button coroutines, blocks all input while above
 * zero, and every handler reads and writes the GameData session held in sess.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using App.Effects;

public partial class UIScript : MonoBehaviour, CanObfusMethod
{
	/// <summary>
	/// CSV and text assets set in the inspector. Start passes the first twelve to
	/// GameData.SetupSession and parses the hints and other-text assets itself.
	/// </summary>
	public TextAsset simpleEffectCSV;
	public TextAsset itemCSV;
	public TextAsset playerAbilityCSV;
	public TextAsset enemyAbilityCSV;
	public TextAsset playerClassBaseStatCSV;
	public TextAsset enemyClassBaseStatCSV;
	public TextAsset playerCSV;
	public TextAsset petCSV;
	public TextAsset enemyIDTxt;
	public TextAsset enemyCSV;
	public TextAsset stageCSV;
	public TextAsset arenaCSV;
	public TextAsset hintsCSV;
	public TextAsset otherTextsCSV;
	/// <summary>
	/// Item icon atlases, indexed by ItemData.TextureIndex in SetSelectedItemRenderer. The icon
	/// inside an atlas is a cell of the 11 by 11 itemTypeTexture grid.
	/// </summary>
	public Texture[] itemTexture;
	
	private const float MOVE_DURATION = 0.5f;
	private const float FADE_DURATION = 1.2f;
	private const int UI_LAYER = 0;
	private const int STENCIL_LAYER = 1;
	private const int DIRECTION_LAYER = 18;
	private const int SELECTION_LAYER = 19;
	private const int SUBCLASS_NUM = 3;
	
	private const float ARROW_BOUNCE_DISTANCE = 14f;
	private const float ARROW_BOUNCE_DURATION = 0.66667f;
	
	private const float SELECTED_FRAME_BOUNCE_DISTANCE = 30f;
	private const float SELECTED_FRAME_BOUNCE_DURATION = 0.5f;

	private const float PUNCH_DURATION = 0.5f;
	private const float BLINK_DURATION = 0.3f;
	
	private const int MAP_STAGE_BEGIN = 0;
	private const int MAP_STAGE_FINAL = 1;
	private const int MAP_STAGE_ARENA = 2;
	
	private const int HOUSE_BACK = 120;
	private const int MENU_MESH_0_VERTICAL = 15;
	
	private const float EQ_UPGRADE_DELTA_X = -8;
	private const float STENCIL_COST_Z = -7f;
	private const float STENCIL_IN_Z = -2;
	private const float STENCIL_OUT_Z = 0.5f;

	private const float PUNCH_AFTER_CONFIRM_ACTION_Z = -5f;
	private const float PUNCH_TO_SKILL_ARROW_Z = -15f;

	private const float PUNCH_TO_MENU_TITLE_Z = -4.6f;
	
	public const float DefColorSingle = 0.25f;
	
	/// <summary>
	/// Slot indices 0 and 1, used in Start when attaching the music track and the first two sound
	/// effects.
	/// </summary>
	private const int BACK = 0;
	private const int FRONT = 1;

	/// <summary>
	/// Indices into sfx that match the order Start fills with AttachSound: 0 menu, 1 door, 2
	/// battle, 3 go-battle, 4 equip, 5 buy, 6 sell, 7 learn. The handlers pass the same numbers
	/// literally to PlaySound.
	/// </summary>
	private const int SFX_MENU_OTHERS = 0;
	private const int SFX_SALOON_DOOR = 1;
	private const int SFX_BATTLE = 2;
	private const int SFX_GO_BATTLE = 3;
	private const int SFX_EQUIP = 4;
	private const int SFX_BUY = 5;
	private const int SFX_SELL = 6;
	private const int SFX_LEARN = 7;
	private const int SFX_COUNT = 8;
	
	private const int LOAD_SELECT = 0;
	private const int LOAD_CONFIRM_DELETE = 1;
	private const int CONFIRM_UPGRADE = 2;
	private const int HINT_POPUP_NUM = 2;

	/// <summary>
	/// Widths in characters. The values 44, 30 and 35 match the literal widths given to
	/// GameUtil.FitBox for map, item, bio and ability text.
	/// </summary>
	private const int TEXT_WIDTH_WIDE = 50;
	private const int MAP_DESC_WIDTH = 44;
	private const int ITEM_DESC_WIDTH = 30;
	private const int BIO_WIDTH = 30;
	private const int ABILITY_DESC_WIDTH = 35;
	
	/// <summary>
	/// Set by another scene before this one loads. Start reads it once and clears it; when it was
	/// true, the load/save screen opens instead of the town menu.
	/// </summary>
	public static bool previousSceneIsTitle = false;
	
	/// <summary>
	/// Music key passed to GameUtil.SetupMusic in Start.
	/// </summary>
	private static string state = "menu";
	
	/// <summary>
	/// Normal tint for portraits and ability icons. DimColor marks members who cannot use the
	/// selected item and abilities not yet learned.
	/// </summary>
	public static Color DefaultColor = new Color(DefColorSingle, DefColorSingle, DefColorSingle);
	public static Color DimColor = new Color(0.125f, 0.125f, 0.125f);
	
	/// <summary>
	/// Rows parsed from hintsCSV. ShowHouseHint reads column 1 of the row at house type plus one.
	/// </summary>
	private string[][] hints;
	/// <summary>
	/// Drag start threshold in pixels, one fiftieth of the screen width, set in Awake.
	/// farFaderDelta is its square, so it can be compared with a squared pointer distance without a
	/// square root.
	/// </summary>
	private float faderDelta;
	private float farFaderDelta;
	private Transform fader;
	/// <summary>
	/// Session data shared by every handler, set in Start from GameData.GetInstance.
	/// </summary>
	private GameData sess;
	
	#region recruit state
	/// <summary>
	/// Number of valid entries in recruitList. GetSelectedCharacter returns null on the recruit
	/// screen when it is zero.
	/// </summary>
	private int recruitNumRecruitList;
	private int recruitChosenListIndex;
	private bool recruitHasMoreLater;
	/// <summary>
	/// Character ids offered for hire, filled by sess.GetRecruitList. Only the first
	/// recruitNumRecruitList entries are read.
	/// </summary>
	private int[] recruitList = new int[12];
	#endregion
	
	#region team state
	/// <summary>
	/// reserveList holds recruited ids that are not on the team, packed from the front, with -1
	/// after reserveCount entries. teamReserveSelected makes GetSelectedCharacter read this list
	/// instead of sess.Team.
	/// </summary>
	private int reserveCount;
	private int reserveChosenIndex;
	private bool teamReserveSelected;
	/// <summary>
	/// Team slot (0 to 3) chosen on the equipment, team and trainer screens. All three share it, so
	/// a choice made on one screen carries over to the others.
	/// </summary>
	private int equipChosenCharIndex;
	private int[] reserveList = new int[12];
	#endregion
	
	/// <summary>
	/// Root of the screen now in view, set by SetPropertyFader. Update and many helpers branch on
	/// it.
	/// </summary>
	private Transform currentPropertyObj;
	
	private Transform grayScaleSelect;
	private Transform grayscaleSmallSelect;
	
	private Transform previewCharacter;
	private string previewCharacterPath;
	
	private Renderer teamInIndicator;
	private Renderer teamOutIndicator;
	
	#region selected item
	/// <summary>
	/// Selection for the equipment and shop screens. selectedItemFromIndex is the cell index.
	/// hasDragOutItem is true when that cell is in the inventory rather than an equipment slot or
	/// shop stock. selectedItemIndex is the item id in the cell, and -1 means nothing is selected.
	/// </summary>
	private int selectedCategoryIndex;
	private bool hasDragOutItem;
	private int selectedItemFromIndex = -1;
	private int selectedItemIndex = -1;
	private Transform selectedItemFrame;
	private Renderer selectedItemRenderer;
	private Renderer selectedItemInactiveRenderer;
	#endregion
	
	/// <summary>
	/// A counter, not a flag. Each fade, punch or slide coroutine adds one and later removes one,
	/// so overlapping animations keep input blocked until all of them finish. Update returns at
	/// once while it is above zero.
	/// </summary>
	private int sceneIsTransitioning;
	/// <summary>
	/// True while a hint, confirmation or popup is shown. It blocks the Escape handling in Update.
	/// </summary>
	private bool hasDialogState;
	
	#region drag
	/// <summary>
	/// Id of the item being dragged, -1 when none. selectDt is the offset from the touch point to
	/// the item centre, so the dragged icon keeps its grab offset. dragEquipment turns true only
	/// after the pointer moves past the threshold.
	/// </summary>
	private int draggingItemIndex = -1;
	private Vector2 selectDt;
	private Transform dragItem;
	private bool dragEquipment;
	private Vector2 lastSelectedMousePoint;
	private Transform dragToItemFrame;
	private Collider dragPlane;
	#endregion
	
	#region skill ability
	/// <summary>
	/// Position 0 to 17 in the trainer grid, not an ability id; -1 means none. The id is
	/// abilityOrder[selectedSkillIndex].
	/// </summary>
	private int selectedSkillIndex;
	private Transform equipAbilityFrame;
	/// <summary>
	/// Three marker frames that UpdateAbilityColors places over equipped abilities, one per
	/// equipped slot.
	/// </summary>
	private Transform[] equipedAbility = new Transform[3];
	private Renderer[] equipedAbilityRenderer = new Renderer[3];
	#endregion
	
	#region map selection
	/// <summary>
	/// Map page (0 to 2) in view, and the stage or arena pin chosen on it; -1 means no pin.
	/// SaveMapState copies these to the session and UpdateByCurrSession reads them back.
	/// </summary>
	private int mapCurrPageView;
	private bool mapSelectedIsArena;
	private int mapSelectedPinIndex = -1;
	private Transform mapSelectedFrame;
	#endregion
	
	private Camera currentCam;
	/// <summary>
	/// Touch and mouse wrapper. Update calls InspectTouch each frame, then reads touchFingerCnt and
	/// the touchFingers phases.
	/// </summary>
	private TouchInput multipleTouched;
	
	private AudioSource[] squeaky = new AudioSource[1];
	private AudioSource[] sfx = new AudioSource[8];
	
	/// <summary>
	/// UV grids for texture atlases. In menuOptions cell 0 is on and cell 1 off. In portraitGrid
	/// cell 15 marks an empty slot. In mapLockGrid cell 0 is unlocked and cell 1 locked.
	/// </summary>
	private UvGrid menuOptions = new UvGrid(2, 3);
	private UvGrid portraitGrid = new UvGrid(4, 4);
	private UvGrid itemTypeTexture = new UvGrid(11, 11);
	private UvGrid mapLockGrid = new UvGrid(2, 1);
	
	/// <summary>
	/// Localised strings keyed by name, built in Start. A lookup such as
	/// otherTexts["ConfirmDelete"] throws if the key was not in the table.
	/// </summary>
	private Dictionary<string, string> otherTexts = new Dictionary<string, string>();
	
	/// <summary>
	/// First and last stage index of each map page: page 0 holds stages 0 to 12, page 1 holds 13 to
	/// 26, page 2 holds 27 to 34. LoadMapLock enables colliders only inside the current page's
	/// range.
	/// </summary>
	private int[] randHints = new int[]{0, 13, 27};
	private int[] randHintsEnd = new int[]{12, 26, 34};
	
	/// <summary>
	/// Five zero entries that UpdateEquipmentTextures draws when no character is selected. An id of
	/// zero hides the slot renderer.
	/// </summary>
	private int[] visitedPtr = new int[5];
	
	#region town navigation point
	private Transform townMenuRoot;
	private Transform interfaceRoot;
	
	private Transform townMenu;
	/// <summary>
	/// Each screen root has a two-entry offset array. Index 0 is the on-screen local position and
	/// index 1 the off-screen one; SetPropertyFader picks between them.
	/// </summary>
	private Vector3[] progressDelta = new Vector3[2];
	
	private SkinnedMeshRenderer tnBar;
	private SkinnedMeshRenderer tnBarFrame;
	private SkinnedMeshRenderer tnNewCharacter;
	private SkinnedMeshRenderer tnShop;
	private SkinnedMeshRenderer tnShopFrame;
	private SkinnedMeshRenderer tnHome;
	private SkinnedMeshRenderer tnHomeFrame;
	private SkinnedMeshRenderer tnTrainer;
	private SkinnedMeshRenderer tnTrainerFrame;
	private SkinnedMeshRenderer tnNewLevel;
	private SkinnedMeshRenderer tnBattle;
	private SkinnedMeshRenderer tnBattleFrame;
	private SkinnedMeshRenderer tnFacebook;
	private SkinnedMeshRenderer tnExit;
	private SkinnedMeshRenderer tnMasterVolume;
	private SkinnedMeshRenderer tnFX;
	
	private Transform tnWebsite;
	
	private SkinnedMeshRenderer recruitToRecruitButton;
	private SkinnedMeshRenderer recruitToTeamButton;
	private SkinnedMeshRenderer teamToRecruitButton;
	private SkinnedMeshRenderer teamToTeamButton;
	#endregion
	
	#region text
	private TextMesh coinText;
	private TextMesh hpText;
	private TextMesh apText;
	private TextMesh dpText;
	private TextMesh hireFeeText;
	private TextMesh levelText;
	private TextMesh nameText;
	private TextMesh bioNameText;
	private TextMesh classText;
	private TextMesh bioText;
	
	private Transform[] arrowUp = new Transform[4];
	private Transform[] arrowDown = new Transform[4];
	
	private TextMesh itemNameText;
	private TextMesh itemDescText;
	private TextMesh[] statTexts = new TextMesh[2];
	
	private Transform coinIcon;
	private Transform atkIcon;
	private Transform defIcon;
	#endregion
	
	#region confirmation window
	/// <summary>
	/// Index 0 places the confirmation box at the origin, in view. Index 1 moves it off screen.
	/// </summary>
	private Vector3[] confirmationBoxPositions = new Vector3[2];
	private Transform confirmationRoot;
	
	private TextMesh confirmationItemText;
	private TextMesh confirmationCostText;
	private TextMesh confirmationQuestionText;
	
	private Renderer confirmationItemTexture;
	private Transform confirmationYesButton;
	private Transform confirmationNoButton;
	#endregion
	
	#region equipment navigation point
	private Vector3[] eqDelta = new Vector3[2];
	private Transform eqRoot;
	
	private SkinnedMeshRenderer[] eqCharacterRenderers = new SkinnedMeshRenderer[4];
	
	private Transform[] eqIncreaseButtons = new Transform[4];
	private Transform[] eqDecreaseButtons = new Transform[4];
	
	private SkinnedMeshRenderer[] eqEquipmentSlots = new SkinnedMeshRenderer[5];
	private Transform[] eqEquipArrowButtons = new Transform[5];
	
	private SkinnedMeshRenderer[] eqCategoryRenderers = new SkinnedMeshRenderer[4];
	
	private SkinnedMeshRenderer uiEqMaxiCoinLogoBackgroundRenderer;
	private SkinnedMeshRenderer uiEqUpgradeRenderer;
	
	private SkinnedMeshRenderer[] eqItems = new SkinnedMeshRenderer[15];
	private Renderer[] eqFrames = new Renderer[15];
	
	private Transform eqItemCoinVitalsFront;
	private Transform eqItemStatHP;
	private Transform eqItemStatAP;
	private Transform eqItemStatDP;
	private Transform eqItemLevelVitalsFront;
	private Transform eqItemNameVitalsFront;
	private Transform eqItemClassVitalsFront;
	private Transform eqItemName;
	private Transform eqItemDesc;
	private Transform[] eqItemStatPositions = new Transform[2];
	private Transform[] eqItemStatIconPositions = new Transform[2];
	private Transform eqItemVitalsFrontRoot;
	
	private SkinnedMeshRenderer eqEquipmentHintRenderer;
	#endregion
	
	#region load/save
	private Vector3[] loadSaveDelta = new Vector3[2];
	private Transform uiLoadSave;
	
	private SkinnedMeshRenderer[] lSaveMeshes = new SkinnedMeshRenderer[4];
	private SkinnedMeshRenderer[] lDeleteMeshes = new SkinnedMeshRenderer[4];
	
	private TextMesh[] lSaveNewTexts = new TextMesh[4];
	private TextMesh[] lNameTexts = new TextMesh[4];
	private TextMesh[] lTimeTexts = new TextMesh[4];
	
	private int loadingUiIndex;
	
	private Transform lNewSlots;
	
	private SkinnedMeshRenderer lYes;
	private SkinnedMeshRenderer lNo;
	
	private bool confirmingDelete;
	private int deleteSlotIndex;
	#endregion
	
	#region map navigation point
	private Vector3[] mapDelta = new Vector3[2];
	private Transform uiMap;
	
	private Transform[] uiMaps = new Transform[3];
	private Transform uiMapRoot;
	private Vector3 mapRootOrigPos;
	
	private SkinnedMeshRenderer[] maps = new SkinnedMeshRenderer[35];
	private SkinnedMeshRenderer[] goldenPins = new SkinnedMeshRenderer[3];
	private SkinnedMeshRenderer[] frontMaps = new SkinnedMeshRenderer[3];
	private SkinnedMeshRenderer[] backMaps = new SkinnedMeshRenderer[3];
	
	private SkinnedMeshRenderer visitedMapGoRenderer;
	private SkinnedMeshRenderer goAnimateRenderer;

	private TextMesh mapFrontNameText;
	private TextMesh mapFrontDescText;
	
	/// <summary>
	/// Prerequisites for each of the 18 ability positions. Position i can be learned once position
	/// visitedPage[i] or visitedPageEnd[i] is learned. For position 16 these are 12 and 13; for
	/// position 4 both are 1.
	/// </summary>
	private readonly int[] visitedPage = new int[]{0, 0, 0, 0, 1, 1, 3, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 14};
	private readonly int[] visitedPageEnd = new int[]{0, 0, 0, 0, 1, 1, 3, 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15};
	
	private SkinnedMeshRenderer mapHintRenderer;
	#endregion
	
	#region buy navigation point
	private Vector3[] buyDelta = new Vector3[2];
	private Transform uiBuy;
	private SkinnedMeshRenderer buyExitRenderer;
	private Transform buyGameMesh;
	#endregion

	#region recuit naviagtion point
	private Vector3[] recruitDelta = new Vector3[2];
	private Transform uiRecruit;
	
	private SkinnedMeshRenderer[] recruitEquipmentRenderers = new SkinnedMeshRenderer[5];

	private Transform recruitCharBase;
	private Transform recruitCoin;
	private Transform recruitCharStatHP;
	private Transform recruitCharStatAP;
	private Transform recruitCharStatDP;
	private SkinnedMeshRenderer recruitCostRenderer;
	private Transform recruitCost;
	private Transform recruitCharLevel;
	private Transform recruitCharName;
	private Transform recruitCharClass;
	private Transform recruitCharSubclass;
	private Transform recruitCharBio;
	
	private SkinnedMeshRenderer recruitLeftArrow;
	private SkinnedMeshRenderer recruitRightArrow;
	private SkinnedMeshRenderer recruitHireButton;
	private SkinnedMeshRenderer recruitHintRenderer;
	#endregion
	
	#region shop naviagtion point
	private Vector3[] shopDelta = new Vector3[2];
	private Transform uiShop;
	
	private SkinnedMeshRenderer[] shopCharacterRenderers = new SkinnedMeshRenderer[4];
	private Transform[] shopIncreaseButtons = new Transform[4];
	private Transform[] shopDecreaseButtons = new Transform[4];
	private SkinnedMeshRenderer[] shopCategoryRenderers = new SkinnedMeshRenderer[4];
	
	private SkinnedMeshRenderer shopCoinRenderer;
	private SkinnedMeshRenderer buyRenderer;
	private SkinnedMeshRenderer sellRenderer;
	
	private SkinnedMeshRenderer[] shopBuyItems = new SkinnedMeshRenderer[9];
	private SkinnedMeshRenderer[] shopItems = new SkinnedMeshRenderer[15];
	
	private Transform shopCoin;
	private Transform shopItemName;
	private Transform shopItemDesc;
	private Transform[] shopItemStatPositions = new Transform[2];
	private Transform[] shopItemStatTypeIconPositions = new Transform[2];
	
	private SkinnedMeshRenderer shopHintRenderer;
	#endregion
	
	#region team naviagtion point
	private Vector3[] teamDelta = new Vector3[2];
	private Transform teamRoot;
	
	private SkinnedMeshRenderer[] teamCharacterRenderers = new SkinnedMeshRenderer[4];
	
	private Transform teamCharStatHP;
	private Transform teamCharStatAP;
	private Transform teamCharStatDP;
	private Transform teamCharLevel;
	private Transform teamCharName;
	private Transform teamCharClass;
	private Transform teamCharBase;
	
	private SkinnedMeshRenderer[] teamEquipmentRenderers = new SkinnedMeshRenderer[5];
	private SkinnedMeshRenderer[] teamReserveCharacterRenderers = new SkinnedMeshRenderer[12];
	
	private SkinnedMeshRenderer equipedReserveArrowBar0;
	private SkinnedMeshRenderer equipedReserveArrowBar1;
	
	private SkinnedMeshRenderer teamHintRenderer;
	#endregion
	
	#region train naviagtion point
	private Vector3[] trainDelta = new Vector3[2];
	private Transform uiTrain;
	
	private SkinnedMeshRenderer[] trainCharacterRenderers = new SkinnedMeshRenderer[4];
	private SkinnedMeshRenderer[] trainNewMarkers = new SkinnedMeshRenderer[4];
	
	private string trainAbilitiesTexturePath = string.Empty;
	/// <summary>
	/// Caches the occupation title whose icons are loaded, so SetupTrainerAbilities reloads the 18
	/// icons only when the class changes.
	/// </summary>
	private SkinnedMeshRenderer[] trainPlayerAbilityMeshes = new SkinnedMeshRenderer[18];
	private Material[] trainTubeMaterials = new Material[19];
	/// <summary>
	/// Maps each of the 19 connecting tubes to an ability position. A tube shows its lit half when
	/// the ability at that position is learned.
	/// </summary>
	private int[] tubeAbilityIndex = new int[19];
	
	private SkinnedMeshRenderer learnButton;
	private SkinnedMeshRenderer equipButton;
	private SkinnedMeshRenderer detachButton;
	
	private Transform trainLevel;
	private TextMesh abilityPointText;
	private TextMesh equippedAbilityCountText;
	private TextMesh abilityNameText;
	private TextMesh abilityDescText;
	
	private SkinnedMeshRenderer trainHintRenderer;
	#endregion
	
	#region hints
	private Transform hintsTown;
	private Vector3 hintsTownPos;
	private TextMesh hintsTownMapText;
	private Transform hintsTownMapFullBackground;
	
	/// <summary>
	/// Which popup ShowHintPopup last touched: 0 is the bottom one, 1 the top one.
	/// </summary>
	private int hintPopupIndex;
	private Transform[] hintPopups = new Transform[2];
	private Vector3[] hintPopupPositions = new Vector3[2];
	private TextMesh[] hintPopupTexts = new TextMesh[2];
	#endregion
	
	private TutorialController tutorial;
	
	void Awake ()
	{
		// With a screen 1000 pixels wide, faderDelta is 1000 / 25 / 2 = 20 pixels and
		// farFaderDelta is 400.
		faderDelta = Screen.width / 25f / 2f;
		farFaderDelta = faderDelta * faderDelta;
		
		// GameUtil is initialised before the fader is found. Tweens are reset after the fade has
		// started.
		GameUtil.Initialize();
		fader = GameObject.Find("Fader").transform;
		// The fader is turned on so the scene opens black; FadeIn then tweens its alpha down to
		// zero.
		fader.renderer.enabled = true;
		StartCoroutine(FadeIn());
		GameUtil.ResetTweens();
	}
	
	private IEnumerator FadeIn()
	{
		// Input is held off only for the first half of the 1.5 second fade. PerformFade hides the
		// fader renderer once the full duration has passed.
		sceneIsTransitioning++;
		float duration = 1.5f;
		iTween.FadeTo(fader.gameObject, iTween.Hash(new object[] { "alpha", 0.0f, "time", duration, "easetype", iTween.EaseType.easeInCubic }));
		StartCoroutine(PerformFade(duration));
		yield return new WaitForSeconds(duration / 2.0f);
		sceneIsTransitioning--;
	}
	
	/// <summary>
	/// Disables the fader after the given delay, so the fully transparent quad no longer renders.
	/// </summary>
	private IEnumerator PerformFade(float delta)
	{
		yield return new WaitForSeconds(delta);
		fader.renderer.enabled = false;
	}
	
	void Start ()
	{
		// DummyCube gets a Puncher and one forward punch before anything else is set up.
		GameObject dummy = GameObject.Find("DummyCube");
		
		AddPuncher(dummy);
		
		SetPunch(dummy.transform, true, false);
		
		currentCam = Camera.main;
		
		// Needs currentCam, so it must follow the Camera.main lookup.
		SetCamSize();
		
		multipleTouched = TouchInput.GetSingletonInstance();
		
		// Loads every game table into the session singleton. sess is read only after this call.
		GameData.SetupSession(simpleEffectCSV, itemCSV, playerAbilityCSV, enemyAbilityCSV, playerClassBaseStatCSV, enemyClassBaseStatCSV, playerCSV, petCSV, enemyIDTxt, enemyCSV, stageCSV, arenaCSV);
		sess = GameData.GetInstance();
		sess.SetupHousePointer();
		
		hints = GameUtil.GetParseCSV(hintsCSV.text, 1, true);
	
		string[][] otherTextsParsedTable = LocalizationParser.Parse(otherTextsCSV.text);
		
		// Rows that are null or have fewer than two columns are skipped. When a key repeats, the
		// later value wins.
		foreach (string[] lineElements in otherTextsParsedTable)
		{
			if (lineElements == null || lineElements.Length < 2)
			{
				continue;
			}
			
			string var = lineElements[0];
			string val = lineElements[1];
			
			otherTexts[var] = val;
		}
		
		townMenuRoot = GameObject.Find("/UI").transform;
		interfaceRoot = townMenuRoot.Find("Interface");
		
		// Shared highlight frames are cloned from templates under Interface so each can be moved
		// between screens on its own. Each gets a Puncher so SetPunch can animate it.
		grayScaleSelect = (Transform)Instantiate(interfaceRoot.Find("selected"));
		grayScaleSelect.renderer.enabled = false;
		grayScaleSelect.gameObject.name = "Selected Character Frame";
		grayScaleSelect.localScale = new Vector3(1.19f, 1.19f, 1.19f);
		AddPuncher(grayScaleSelect.gameObject);
		
		grayscaleSmallSelect = (Transform)Instantiate(interfaceRoot.Find("small_selected"));
		grayscaleSmallSelect.renderer.enabled = false;
		grayscaleSmallSelect.gameObject.name = "Selected Character Frame Small";
		AddPuncher(grayscaleSmallSelect.gameObject);
		
		Transform arrowUpBase = interfaceRoot.FindChild("ArrowUp");
		// Four up arrows and four down arrows, one pair per team slot, bob with a ping-pong tween.
		// SetRender hides them and pauses the tween until UpdateStateText shows one for a better
		// or worse comparison.
		for (int index = 0; index < 4; ++index)
		{
			Transform obj = (Transform)Instantiate(arrowUpBase);
			arrowUp[index] = obj;
			
			obj.localRotation = Quaternion.Euler(0, 0, 0);
			
			iTween.MoveBy(obj.gameObject, iTween.Hash(new object[]{"y", -(0.3f), "time", 0.2f, "easetype", iTween.EaseType.easeInOutSine, "looptype", iTween.LoopType.pingPong}));
			
			SetRender(obj, false);
		}
		
		Transform arrowDownBase = interfaceRoot.FindChild("ArrowDown");
		for (int index = 0; index < 4; ++index)
		{
			Transform obj = (Transform)Instantiate(arrowDownBase);
			arrowDown[index] = obj;
			
			// A down arrow is the same bouncing mesh rotated 180 degrees.
			obj.localRotation = Quaternion.Euler(0, 0, 180);
			
			iTween.MoveBy(obj.gameObject, iTween.Hash(new object[]{"y", -(0.3f), "time", 0.2f, "easetype", iTween.EaseType.easeInOutSine, "looptype", iTween.LoopType.pingPong}));
			
			SetRender(obj, false);
		}
		
		selectedItemFrame = (Transform)Instantiate(interfaceRoot.Find("selected"));
		selectedItemFrame.renderer.enabled = false;
		selectedItemFrame.gameObject.name = "Selected Item Frame";
		AddPuncher(selectedItemFrame.gameObject);
		
		dragToItemFrame = (Transform)Instantiate(interfaceRoot.Find("selected"));
		dragToItemFrame.renderer.enabled = false;
		dragToItemFrame.gameObject.name = "Drag to Item Frame";
		// The drop-target frame is tinted red to tell it apart from the selection frame, which is
		// cloned from the same template.
		dragToItemFrame.renderer.material.color = new Color(1, 0, 0);
		
		dragItem = interfaceRoot.Find("drag_item");
		dragItem.renderer.enabled = false;
		
		equipAbilityFrame = (Transform)Instantiate(interfaceRoot.Find("EquipAbilty"));
		equipAbilityFrame.renderer.enabled = false;
		equipAbilityFrame.gameObject.name = "Selected Ability Frame";
		AddPuncher(equipAbilityFrame.gameObject);
		
		Transform equipedAbilityBase = interfaceRoot.Find("Equiped_ability");
		
		// Three equipped markers, matching the limit of three equipped abilities shown as n/3.
		for (int index =0; index < 3; ++index)
		{
			equipedAbility[index] =  (Transform)Instantiate(equipedAbilityBase);
			equipedAbilityRenderer[index] = equipedAbility[index].renderer;
			equipedAbilityRenderer[index].enabled = false;
		}
		
		mapSelectedFrame = interfaceRoot.Find("Map_Selected");
		mapSelectedFrame.renderer.enabled = false;
		mapSelectedFrame.gameObject.name = "Selected Map Frame";

		// Drag movement is projected onto this plane's collider rather than onto the UI meshes.
		dragPlane = GameObject.Find("/PlaneForDragDetection").collider;

		#region text
		// Text templates. Each shared text below is a clone that ChangeProperty re-parents onto
		// whichever screen needs it.
		Transform bobDefaultText = GameObject.Find("DefaultText").transform;
		Transform bobColorTitleText = GameObject.Find("ColorTitleText").transform;
		Transform bobDescriptionText = GameObject.Find("DescriptionText").transform;
		Transform bobClassText = GameObject.Find("ClassText").transform;
		
		coinText = ((Transform)Instantiate(bobDefaultText)).GetComponent<TextMesh>();
		coinText.gameObject.name = "Text of coin";
		GameUtil.SetTextColor(coinText.gameObject, new Color(1, 1, 1));
		
		hpText = ((Transform)Instantiate(bobDefaultText)).GetComponent<TextMesh>();
		hpText.gameObject.name = "Text of HP";
		
		apText = ((Transform)Instantiate(bobDefaultText)).GetComponent<TextMesh>();
		apText.gameObject.name = "Text of AP";
		
		dpText = ((Transform)Instantiate(bobDefaultText)).GetComponent<TextMesh>();
		dpText.gameObject.name = "Text of DP";
		
		itemNameText = ((Transform)Instantiate(bobColorTitleText)).GetComponent<TextMesh>();
		itemNameText.gameObject.name = "Text of Item Name";
		
		itemDescText = ((Transform)Instantiate(bobDescriptionText)).GetComponent<TextMesh>();
		itemDescText.gameObject.name = "Text of Item Desc";

		statTexts[0] = ((Transform)Instantiate(bobDefaultText)).GetComponent<TextMesh>();
		statTexts[0].gameObject.name = "Text of Stat 0";
		
		statTexts[1] = ((Transform)Instantiate(bobDefaultText)).GetComponent<TextMesh>();
		statTexts[1].gameObject.name = "Text of Stat 1";
		
		hireFeeText = ((Transform)Instantiate(bobDefaultText)).GetComponent<TextMesh>();
		hireFeeText.gameObject.name = "Hire fee";
		GameUtil.SetTextColor(hireFeeText.gameObject, new Color(0, 0, 0));
		
		levelText = ((Transform)Instantiate(bobClassText)).GetComponent<TextMesh>();
		levelText.gameObject.name = "Character level";
		
		nameText = ((Transform)Instantiate(bobDefaultText)).GetComponent<TextMesh>();
		nameText.gameObject.name = "Character name";
		GameUtil.SetTextColor(nameText.gameObject, new Color(0, 0, 0));
		
		bioNameText = ((Transform)Instantiate(bobDefaultText)).GetComponent<TextMesh>();
		bioNameText.gameObject.name = "Character name for bio";
		GameUtil.SetTextColor(bioNameText.gameObject, new Color(0, 0, 0));
		
		classText = ((Transform)Instantiate(bobClassText)).GetComponent<TextMesh>();
		classText.gameObject.name = "Character class";
		
		bioText = ((Transform)Instantiate(bobDescriptionText)).GetComponent<TextMesh>();
		bioText.gameObject.name = "Character bio";
		GameUtil.SetTextColor(bioText.gameObject, new Color(0, 0, 0));
		
		#region icon
		coinIcon = interfaceRoot.Find("coin");
		atkIcon = interfaceRoot.Find("ATK");
		defIcon = interfaceRoot.Find("DEF");
		#endregion
		#endregion
		
		#region hints
		// The hint panels' positions are stored so ShowHint and ShowHintPopup can slide them back
		// off screen.
		hintsTown = GameObject.Find("/TownHintsFull").transform;
		hintsTownPos = hintsTown.position;
		hintsTownMapText = hintsTown.Find("HintsText").GetComponent<TextMesh>();
		GameUtil.SetTextColor(hintsTownMapText.gameObject, new Color(1, 1, 1));

		hintsTownMapFullBackground = hintsTown.Find("HintsBackground");

		hintPopups[0] = GameObject.Find("/TownHintsBottom").transform;
		hintPopupPositions[0] = hintPopups[0].position;
		hintPopupTexts[0] = hintPopups[0].Find("HintsText").GetComponent<TextMesh>();
		GameUtil.SetTextColor(hintPopupTexts[0].gameObject, new Color(1, 1, 1));
		
		hintPopups[1] = GameObject.Find("/TownHintsTop").transform;
		hintPopupPositions[1] = hintPopups[1].position;
		hintPopupTexts[1] = hintPopups[1].Find("HintsText").GetComponent<TextMesh>();
		GameUtil.SetTextColor(hintPopupTexts[1].gameObject, new Color(1, 1, 1));
		#endregion

		// Must run before the button lookups below and before ChangeProperty, because both read
		// the roots these methods set.
		findConfirmationVars();
		findTownMenuVars();
		findEquipmentVars();
		findLoadVars();
		findMapVars();
		findRecruitVars();
		findShopVars();
		findTeamVars();
		findTrainVars();
		
		// Tab buttons that switch between the recruit and team screens. Update tests them before
		// any per-screen handler, so they work on either screen.
		recruitToRecruitButton = interfaceRoot.Find("Recruit/Re_mesh/Re_animate/Re_recruitment_mesh").renderer as SkinnedMeshRenderer;
		recruitToTeamButton = interfaceRoot.Find("Recruit/Re_mesh/Re_animate/Re_teamate_mesh").renderer as SkinnedMeshRenderer;
		
		SetCollider(recruitToRecruitButton, false, 10);
		SetCollider(recruitToTeamButton, false, 10);
		
		teamToRecruitButton = interfaceRoot.Find("Team/Te_mesh/Te_mesh 1/Te_animate/Te_recruit_mesh").renderer as SkinnedMeshRenderer;
		teamToTeamButton = interfaceRoot.Find("Team/Te_mesh/Te_mesh 1/Te_animate/Te_team_mesh").renderer as SkinnedMeshRenderer;
		
		SetCollider(teamToRecruitButton, false, 10);
		SetCollider(teamToTeamButton, false, 10);

		#region bounding box
		// Exit meshes go on layer 16, which Update raycasts separately and always routes back to
		// the town menu.
		SkinnedMeshRenderer exitMeshME = GameObject.Find("Eq_exit_mesh").renderer as SkinnedMeshRenderer;
		SetCollider(exitMeshME, false, 16);
		
		exitMeshME = GameObject.Find("M_exit_mesh").renderer as SkinnedMeshRenderer;
		SetCollider(exitMeshME, false, 16);
		
		exitMeshME = GameObject.Find("Re_exit_mesh").renderer as SkinnedMeshRenderer;
		SetCollider(exitMeshME, false, 16);
		
		exitMeshME = GameObject.Find("Sh_exit_mesh").renderer as SkinnedMeshRenderer;
		SetCollider(exitMeshME, false, 16);
		
		exitMeshME = GameObject.Find("Te_exit_mesh").renderer as SkinnedMeshRenderer;
		SetCollider(exitMeshME, false, 16);
		
		exitMeshME = GameObject.Find("T_exit").renderer as SkinnedMeshRenderer;
		SetCollider(exitMeshME, false, 16);
		#endregion
		
		// The music track goes into squeaky[0]. Sound effects fill sfx 0 to 7 in the order of the
		// SFX constants.
		GameUtil.SetupMusic(gameObject, squeaky, BACK, state);
		GameUtil.AttachSound(gameObject, sfx, BACK, "menuOthers");
		GameUtil.AttachSound(gameObject, sfx, FRONT, "saloonDoor");
		GameUtil.AttachSound(gameObject, sfx, 2, "Battle");
		GameUtil.AttachSound(gameObject, sfx, 3, "goBattle");
		GameUtil.AttachSound(gameObject, sfx, 4, "equip");
		GameUtil.AttachSound(gameObject, sfx, 5, "shopBuySell");
		GameUtil.AttachSound(gameObject, sfx, 6, "shopBuySell");
		GameUtil.AttachSound(gameObject, sfx, 7, "learn");
		
		// When pendingLoadLevel is -1, selection state is reset only the first time through and
		// the town menu opens. Any other value always resets selection state, then opens the
		// load/save screen if the previous scene was the title, else the town menu.
		if (LoadingScript.pendingLoadLevel == -1)
		{
			if (!sess.GetHasLoadBefore())
			{
				sess.SetLoadBefore();
				LoadSessState();
			}
			
			ChangeProperty(townMenu);
		}
		else
		{
			LoadSessState();
			
			if (UIScript.previousSceneIsTitle)
			{
				UIScript.previousSceneIsTitle = false;
				
				ChangeProperty(uiLoadSave);
			}
			else
			{
				ChangeProperty(townMenu);
			}
		}
		
		// Runs after ChangeProperty so the map root is placed at the saved page.
		UpdateByCurrSession();

		// The tutorial controller is created only for tutorial sessions, and Update forwards taps
		// to it.
		if (sess.IsTutorial)
		{
			tutorial = new TutorialController(this);
			tutorial.Begin();
		}
	}
	
	void UpdateByCurrSession ()
	{
		// Restores the map page and pin choice from the session.
		mapCurrPageView = sess.CurrentChapter;
		mapSelectedIsArena = sess.MapSelectedIsArena;
		mapSelectedPinIndex = sess.MapSelectedIndex;
		
		uiMapRoot.localPosition = mapRootOrigPos;
		// Pages sit 14 units apart, so page 2 shifts the root to x = -28.
		GameUtil.SetLocalPositionX(uiMapRoot, -14f * mapCurrPageView);
		
		// Both calls run. The first only disables colliders; the second enables those of the
		// restored page.
		LoadMapLock(true);
		LoadMapLock(false);
	}
	
	void SetCamSize ()
	{
		// Below an aspect of 1.5, the orthographic size falls linearly from 4.5 at 4:3 to 4 at
		// 1.5. C is -0.5 / (1/6) = -3, so an aspect of 1.4 gives -3 × 0.0667 + 4.5 ≈ 4.3. Wider
		// screens use 4.
		if (currentCam.aspect < 1.5f)
		{
			float C = -(4.5f - 4) / (1.5f - (4.0f/3.0f));
			currentCam.orthographicSize = C * (currentCam.aspect - (4.0f/3.0f)) + 4.5f;
		}
		else
		{
			currentCam.orthographicSize = 4;
		}
	}
	
	void Update ()
	{
		if (sceneIsTransitioning > 0)
		{
			return;
		}

		// Refreshes the touch state for this frame before any phase is read.
		multipleTouched.InspectTouch(true);
		
		Ray ray;
		RaycastHit hit;
		Transform objHit;
		int fingerId;
		Vector2 mousePos;

		int cnt = multipleTouched.touchFingerCnt;
		
		// Only the first finger is handled, so multi-touch cannot trigger two actions in one
		// frame.
		if (cnt > 1)
		{
			cnt = 1;
		} 

		// Escape acts as back. On the load/save screen it quits. On the town menu it saves map
		// state and opens load/save. On any other screen it returns to the town. It is ignored in
		// the tutorial and while a dialog is open.
		if (!sess.IsTutorial && Input.GetKeyDown(KeyCode.Escape) && sceneIsTransitioning == 0 && !hasDialogState)
		{
			if (currentPropertyObj == uiLoadSave)
			{
				Application.Quit();
			}
			else if (currentPropertyObj == townMenu)
			{
				SaveMapState();
				ChangeProperty(uiLoadSave);
			}
			else
			{
				ChangeProperty(townMenu);
			}
		}
		
		for (int index = 0; index < cnt; ++index)
		{
			int touchPhase = multipleTouched.touchFingers[index];

			// Only phase 1 counts as a tap here. The drag block below handles phases 2 and 0.
			if (touchPhase != 1)
			{
				continue;
			}
			
			// During the tutorial, every tap outside the load/save screen goes to the controller.
			// The method then returns, so no button or drag logic runs this frame.
			if (sess.IsTutorial && tutorial != null)
			{
				if (currentPropertyObj != uiLoadSave)
				{
					tutorial.OnTouch();
					return;
				}
			}
			
			multipleTouched.GetTouchFingerInfo(index, out fingerId, out mousePos);
			
			// Stored for the drag threshold test, which measures distance from this point.
			lastSelectedMousePoint = mousePos;
			
			ray = currentCam.ScreenPointToRay(mousePos);
			
			// The layer mask 1 << 10 hits only meshes that SetCollider or SetColliderWithghostMask
			// placed on layer 10.
			if (Physics.Raycast(ray, out hit, 30.0f, 1 << 10))
			{
				objHit = hit.transform;
				
				if (objHit == hintsTownMapFullBackground)	// to minimize hint
				{
					if (currentPropertyObj != uiLoadSave)
					{
						ShowHint(false);
						
						continue;
					}
				}
				
				// The tab buttons are tested before the per-screen dispatch, matched by transform.
				if (objHit == recruitToRecruitButton.transform)
				{
					PlaySound(1);
					PunchAndChangeProperty(recruitToRecruitButton, uiRecruit, false);
				}
				else if (objHit == recruitToTeamButton.transform)
				{
					PlaySound(1);
					PunchAndChangeProperty(recruitToTeamButton, teamRoot, false);
				}
				else if (objHit == teamToRecruitButton.transform)
				{
					PlaySound(1);
					PunchAndChangeProperty(teamToRecruitButton, uiRecruit, false);
				}
				else if (objHit == teamToTeamButton.transform)
				{
					PlaySound(1);
					PunchAndChangeProperty(teamToTeamButton, teamRoot, false);
				}
				else if (currentPropertyObj == townMenu)
				{
					TownMenuSelection(objHit);
				}
				else if (currentPropertyObj == eqRoot)
				{
					EquipedSelection(objHit, ref hit);
				}
				else if (currentPropertyObj == uiLoadSave)
				{
					LoadSelectuion(objHit);
				}
				else if (currentPropertyObj == uiMap)
				{
					MapSelection(objHit);
				}
				else if (currentPropertyObj == uiRecruit)
				{
					RecruitSelection(objHit);
				}
				else if (currentPropertyObj == uiShop)
				{
					ShopSelection(objHit, ref hit);
				}
				else if (currentPropertyObj == teamRoot)
				{
					TeamSelection(objHit);
				}
				else if (currentPropertyObj == uiTrain)
				{
					TrainerSelection(objHit);
				}
				else if (currentPropertyObj == uiBuy)
				{
					BuySelection(objHit);
				}
			}
			else if (Physics.Raycast(ray, out hit, 30.0f, 1 << 16))
			{
				if (currentPropertyObj == uiRecruit)
				{
					PlaySound(1);
				}
				else if (currentPropertyObj == teamRoot)
				{
					PlaySound(1);
				}
				else if (currentPropertyObj == uiShop)
				{
					PlaySound(1);
				}
				else if (currentPropertyObj == eqRoot)
				{
					PlaySound(1);
				}
				else if (currentPropertyObj == uiTrain)
				{
					PlaySound(1);
				}
				else if (currentPropertyObj == uiMap)
				{
					PlaySound(0);
				}
				else if (currentPropertyObj == uiBuy)
				{
					PlaySound(0);
				}

				objHit = hit.transform;
				SkinnedMeshRenderer smr = objHit.renderer as SkinnedMeshRenderer;
				PunchAndChangeProperty(smr, townMenu, false);
			}
		}
		
		#region equip drag
		// Drag handling runs only on the equipment screen, and only while SelectItem has picked up
		// an item with a positive id.
		if (currentPropertyObj == eqRoot && draggingItemIndex > 0)
		{
			for (int index = 0; index < cnt; ++index)
			{
				int touchPhase = multipleTouched.touchFingers[index];
				
				if (touchPhase == 2) // mouse drag and not release
				{
					multipleTouched.GetTouchFingerInfo(index, out fingerId, out mousePos);
					
					ray = currentCam.ScreenPointToRay(mousePos);
					
					// The pointer ray is projected onto the drag plane to get a world position for
					// the icon.
					if (dragPlane.Raycast(ray, out hit, 30.0f))
					{
						Vector3 pos = hit.point;
						
						// A drag starts only once the pointer has moved more than faderDelta
						// pixels from the tap. Then the icon appears at the pointer and the source
						// cell is hidden.
						if (!dragEquipment)
						{
							if (Vector2.SqrMagnitude(lastSelectedMousePoint - mousePos) > farFaderDelta)
							{
								dragEquipment = true;
								
								SetSelectedItemRenderer(dragItem.renderer, draggingItemIndex, hasDragOutItem);
								dragItem.renderer.enabled = true; // show item texture to mouse postion
								
								DragHideSelf(true);
							}
						}
						
						// A z of -2 keeps the dragged icon in front of the UI.
						dragItem.position = new Vector3(pos.x + selectDt.x, pos.y + selectDt.y, -2f);

						bool noDropTarget = true;
						
						// While dragging, a red frame marks a valid drop cell. That is any
						// inventory cell except the source cell when dragging from the inventory.
						// It is an equipment slot when dragging from the inventory or from a
						// different slot.
						if (Physics.Raycast(ray, out hit, 30.0f, 1 << 10))
						{
							objHit = hit.transform;
							
							int hitIndex = FindRendererIndex(eqItems, objHit);
							if (hitIndex != -1)
							{
								if (!hasDragOutItem || selectedItemFromIndex != hitIndex)
								{
									SetCanDragToItem(eqItems[hitIndex], true, true, true);
									noDropTarget = false;
								}
							}
							
							if (hitIndex == -1)
							{
								hitIndex = FindRendererIndex(eqEquipmentSlots, objHit);
								if (hitIndex != -1)
								{
									if (hasDragOutItem || selectedItemFromIndex != hitIndex)
									{
										SetCanDragToItem(eqEquipmentSlots[hitIndex], false, true, true);
										noDropTarget = false;
									}
								}
							}
						}
						
						// Hides the red frame when the pointer is over nothing droppable.
						if (noDropTarget)
						{
							SetCanDragToItem(null, true, false, true);
						}
					}
				} // end if drag
				else if (touchPhase == 0) // mouse release
				{
					multipleTouched.GetTouchFingerInfo(index, out fingerId, out mousePos);
					
					ray = currentCam.ScreenPointToRay(mousePos);
					
					bool missed = false;
					
					// A drop is resolved against an inventory cell first, then an equipment slot.
					// A successful swap refreshes every view; anything else counts as a miss.
					if (Physics.Raycast(ray, out hit, 30.0f, 1 << 10))
					{
						objHit = hit.transform;
						
						bool swapped = false;
						
						int inventoryIndex = FindRendererIndex(eqItems, objHit);
						if (inventoryIndex != -1)
						{
							// Inventory to inventory: the two cells of the current category swap
							// places.
							if (hasDragOutItem)
							{
								if (inventoryIndex != selectedItemFromIndex)
								{
									int[] inventory = sess.GetInventory(selectedCategoryIndex);
									GameUtil.Swap<int>(ref inventory[inventoryIndex], ref inventory[selectedItemFromIndex]);
									PlaySound(4);
									swapped = true;
								}
							}
							else if (IsSlotForCategory(selectedItemFromIndex))
							{
								// Equipment slot to inventory, allowed only when the slot belongs
								// to the category shown. Slots 3 and 4 swap with no further check.
								// Other slots need a non-empty inventory cell holding an item the
								// character can use.
								bool canSwap = false;
								
								if (selectedItemFromIndex == 3 || selectedItemFromIndex == 4)
								{
									canSwap = true;
								}
								else
								{
									int[] inventory = sess.GetInventory(selectedCategoryIndex);
									if (inventory[inventoryIndex] > 0)
									{
										canSwap = CanUseItem(inventory[inventoryIndex]);
									}
								}
								
								if (canSwap)
								{
									int[] inventory = sess.GetInventory(selectedCategoryIndex);
									Occupation character = GetSelectedCharacter();
									int[] equipment = character.Equipment;
									
									bool sameType;
									
									// For slots 1 and 2, the inventory item must also share the
									// equipped item's ItemType.
									if (selectedItemFromIndex == 1 || selectedItemFromIndex == 2)
									{
										ItemData equippedItem = sess.Items[equipment[selectedItemFromIndex]];
										ItemData inventoryItem = sess.Items[inventory[inventoryIndex]];
										sameType = equippedItem.ItemType == inventoryItem.ItemType;
									}
									else
									{
										sameType = true;
									}
									
									if (sameType)
									{
										GameUtil.Swap<int>(ref equipment[selectedItemFromIndex], ref inventory[inventoryIndex]);
										PlaySound(4);
										swapped = true;
									}
								}
							}
						}
						
						// No swap onto an inventory cell, so try an equipment slot that accepts
						// the dragged item's type.
						if (!swapped)
						{
							int slotIndex = FindEquipmentSlotIndex(eqEquipmentSlots, objHit);
							
							if (slotIndex != -1)
							{
								ItemData item = sess.Items[draggingItemIndex];
								if (IsSlotForItem(slotIndex, item))
								{
									Occupation character = GetSelectedCharacter();
									
									if (character != null)
									{
										int[] equipment = character.Equipment;
										
										// From the inventory, the item must be usable by the
										// character. From another slot, a different slot index is
										// enough, since IsSlotForItem has already checked the
										// type.
										if (hasDragOutItem)
										{
											int[] inventory = sess.GetInventory(selectedCategoryIndex);
											if (CanUseItem(inventory[selectedItemFromIndex]))
											{
												GameUtil.Swap<int>(ref equipment[slotIndex], ref inventory[selectedItemFromIndex]);
												PlaySound(4);
												swapped = true;
											}
										}
										else if (slotIndex != selectedItemFromIndex)
										{
											GameUtil.Swap<int>(ref equipment[slotIndex], ref equipment[selectedItemFromIndex]);
											PlaySound(4);
											swapped = true;
										}
									}
								}
							}
						}
						
						if (swapped)
						{
							// The selection is cleared first. Then inventory, inactive frames,
							// slots, stats and the preview weapon are redrawn from the updated
							// arrays.
							ResetTouchVariables();
							UpdateInventoryTextures(eqItems);
							UpdateInactiveFrames(eqFrames);
							UpdateEquipmentTextures(eqEquipmentSlots);
							UpdateCharacterStatText();
							UpdatePreviewWeapon();
						}
						else
						{
							missed = true;
						}
					}
					else
					{
						missed = true;
					}
					
					// A missed drag tweens the icon back to its source cell over 0.1 seconds and
					// hides it afterwards. A tap that never became a drag hides it at once.
					if (dragEquipment && missed)
					{
						Vector2 dragDest;
						
						if (hasDragOutItem)
						{
							dragDest = GetRendererCenter(eqItems, selectedItemFromIndex);
						}
						else
						{
							dragDest = GetRendererCenter(eqEquipmentSlots, selectedItemFromIndex);
						}
						
						float duration = 0.1f;
						iTween.MoveTo(dragItem.gameObject, iTween.Hash(new object[]{"position", new Vector3(dragDest.x, dragDest.y, -2f), "time", duration, "easetype", iTween.EaseType.linear}));
						StartCoroutine(DragHideAfter(duration));
					}
					else
					{
						dragItem.renderer.enabled = false;
						DragHideSelf(false);
					}
					
					// Always cleared on release, so the next tap starts fresh.
					SetCanDragToItem(null, true, false, true);
					draggingItemIndex = -1;
					dragEquipment = false;
				} // end release
			}
		}
		#endregion
	}
	
	private Vector2 GetRendererCenter (SkinnedMeshRenderer[] renderers, int index)
	{
		// Returns x and y of the transform position plus the bounds centre. It serves as the
		// snap-back target for a missed drop and as the reference for the grab offset in
		// SelectItem.
		SkinnedMeshRenderer target = renderers[index];
		Vector3 pos = target.transform.position;
		float x = pos.x + target.bounds.center.x;
		float y = pos.y + target.bounds.center.y;
		return new Vector2(x, y);
	}
	
	private IEnumerator DragHideAfter (float delay)
	{
		// Blocks input while the snap-back tween runs, then hides the icon and shows the source
		// cell again.
		sceneIsTransitioning++;
		yield return new WaitForSeconds(delay);
		dragItem.renderer.enabled = false;
		DragHideSelf(false);
		sceneIsTransitioning--;
	}
	
	#region find g obj
	void findConfirmationVars ()
	{
		confirmationRoot = GameObject.Find("ConfirmationBox").transform;
		
		// The hidden position is far off screen. ShowConfirmation moves the box between these two
		// positions.
		confirmationBoxPositions[1] = new Vector3(-42.43973f, -14.31826f, 0);
		confirmationBoxPositions[0] = new Vector3(0, 0, 0);
		
		Transform confirmationBoxRedirect = confirmationRoot;
		
		confirmationItemText = confirmationBoxRedirect.FindChild("itemText").GetComponent<TextMesh>();
		confirmationCostText = confirmationBoxRedirect.FindChild("costText").GetComponent<TextMesh>();
		confirmationQuestionText = confirmationBoxRedirect.FindChild("question").GetComponent<TextMesh>();
		
		confirmationItemTexture = confirmationBoxRedirect.FindChild("item").renderer;
		confirmationYesButton = confirmationBoxRedirect.FindChild("L_Yes_mesh");
		confirmationNoButton = confirmationBoxRedirect.FindChild("L_No_mesh");
	}
	
	void findTownMenuVars ()
	{
		townMenu = townMenuRoot.Find("TownMenu");
		
		// The town menu is hidden at x = -25 and shown at x = -6.
		progressDelta[1] = new Vector3(-25, 0, 0);
		progressDelta[0] = new Vector3(-6, 0, 0);
		
		Transform townMenuRedirect = townMenu;
		
		tnBar = townMenuRedirect.FindChild("TownMenu/Tn_mesh/selection/Tn_Bar").renderer as SkinnedMeshRenderer;
		tnBarFrame = townMenuRedirect.FindChild("TownMenu/Tn_mesh/selection/Tn_Bar_frame").renderer as SkinnedMeshRenderer;
		
		tnNewCharacter = townMenuRedirect.FindChild("TownMenu/Tn_mesh/NewCharacter").renderer as SkinnedMeshRenderer;
		
		tnShop = townMenuRedirect.FindChild("TownMenu/Tn_mesh/selection/Tn_Shop").renderer as SkinnedMeshRenderer;
		tnShopFrame = townMenuRedirect.FindChild("TownMenu/Tn_mesh/selection/Tn_Shop_frame").renderer as SkinnedMeshRenderer;
		
		tnHome = townMenuRedirect.FindChild("TownMenu/Tn_mesh/selection/Tn_Home").renderer as SkinnedMeshRenderer;
		tnHomeFrame = townMenuRedirect.FindChild("TownMenu/Tn_mesh/selection/Tn_Home_frame").renderer as SkinnedMeshRenderer;
		
		tnTrainer = townMenuRedirect.FindChild("TownMenu/Tn_mesh/selection/Tn_Trainer").renderer as SkinnedMeshRenderer;
		tnTrainerFrame = townMenuRedirect.FindChild("TownMenu/Tn_mesh/selection/Tn_Trainer_frame").renderer as SkinnedMeshRenderer;
		
		tnNewLevel = townMenuRedirect.FindChild("TownMenu/Tn_mesh/NewLevel").renderer as SkinnedMeshRenderer;
		
		tnBattle = townMenuRedirect.FindChild("TownMenu/Tn_mesh/selection/Tn_Battle").renderer as SkinnedMeshRenderer;
		tnBattleFrame = townMenuRedirect.FindChild("TownMenu/Tn_mesh/selection/Tn_Battle_frame").renderer as SkinnedMeshRenderer;
		
		tnFacebook = townMenuRedirect.FindChild("TownMenu/Tn_mesh/Facebook").renderer as SkinnedMeshRenderer;
		tnExit = townMenuRedirect.FindChild("TownMenu/Tn_mesh/Exit").renderer as SkinnedMeshRenderer;
		tnMasterVolume = townMenuRedirect.FindChild("TownMenu/Tn_mesh/Music").renderer as SkinnedMeshRenderer;
		tnFX = townMenuRedirect.FindChild("TownMenu/Tn_mesh/Sound").renderer as SkinnedMeshRenderer;
		tnWebsite = townMenuRedirect.FindChild("TownMenu/Tn_mesh/Website");
		
		// These buttons get mesh colliders on layer 10 and a Puncher on their first bone.
		SetCollider(tnBar, true, 10);
		SetCollider(tnShop, true, 10);
		SetCollider(tnHome, true, 10);
		SetCollider(tnTrainer, true, 10);
		SetCollider(tnBattle, true, 10);
		SetCollider(tnFacebook, true, 10);
		SetCollider(tnExit, true, 10);
		SetCollider(tnMasterVolume, true, 10);
		SetCollider(tnFX, true, 10);
		SetCollider(tnWebsite.renderer as SkinnedMeshRenderer, true, 10);
		
		// The selection meshes and their frames start hidden. BlinkThenCallback shows a frame only
		// while switching screens.
		tnBar.enabled = false;
		tnShop.enabled = false;
		tnHome.enabled = false;
		tnTrainer.enabled = false;
		tnBattle.enabled = false;
		tnBarFrame.enabled = false;
		tnShopFrame.enabled = false;
		tnHomeFrame.enabled = false;
		tnTrainerFrame.enabled = false;
		tnBattleFrame.enabled = false;
	}
	
	void TownMenuSelection (Transform objHit)
	{
		if (objHit == tnBar.transform)
		{
			PlaySound(1);
			// The bar opens the recruit screen when the new-character marker is lit, otherwise the
			// team screen.
			if (tnNewCharacter.enabled)
			{
				BlinkAndChangeProperty(tnBarFrame, uiRecruit, true);
			}
			else
			{
				BlinkAndChangeProperty(tnBarFrame, teamRoot, true);
			}
		}
		else if (objHit == tnShop.transform)
		{
			PlaySound(1);
			BlinkAndChangeProperty(tnShopFrame, uiShop, true);
		}
		else if (objHit == tnHome.transform)
		{
			PlaySound(1);
			BlinkAndChangeProperty(tnHomeFrame, eqRoot, true);
		}
		else if (objHit == tnTrainer.transform)
		{
			PlaySound(1);
			BlinkAndChangeProperty(tnTrainerFrame, uiTrain, true);
		}
		else if (objHit == tnBattle.transform)
		{
			PlaySound(2);
			BlinkAndChangeProperty(tnBattleFrame, uiMap, true);
		}
		else if (objHit == tnFacebook.transform)
		{
			// The link buttons open a web page through OpenUrl, with no sound and no animation.
			OpenUrl("http://www.facebook.com/example.studio");
		}
		else if (objHit == tnExit.transform)
		{
			PlaySound(0);
			PunchAndChangeProperty(tnExit, uiLoadSave, false);
		}
		else if (objHit == tnMasterVolume.transform)
		{
			// The music toggle flips the flag, starts or stops the track, and updates the button's
			// atlas cell.
			SetPunch(tnMasterVolume, true, false);
			sess.IsMusicOn = !sess.IsMusicOn;
			if (sess.IsMusicOn)
			{
				PlayMusic(0);
			}
			else
			{
				StopMusic(0);
			}
			UpdateVolumeButtons();
		}
		else if (objHit == tnFX.transform)
		{
			// The sound toggle flips only the flag; PlaySound checks it on every call.
			SetPunch(tnFX, true, false);
			sess.IsSoundOn = !sess.IsSoundOn;
			UpdateVolumeButtons();
		}
		else if (objHit == tnWebsite)
		{
			OpenUrl("http://www.studio.example/home/game");
		}
	}
	
	void findEquipmentVars ()
	{
		eqRoot = interfaceRoot.Find("Equipment");
		
		// The equipment root's scene position is its hidden position; it shows at x = 6.
		eqDelta[1] = eqRoot.localPosition;
		eqDelta[0] = new Vector3(6, 0, 0);

		Transform equipmentRoot = eqRoot;
		Transform characterRedirect = equipmentRoot.Find("Eq_mesh/Eq_Characters");
		// Finds Eq_characterA to Eq_characterD for the four team slots.
		MakeChildRenderersDefaultByCharacterPostfix(characterRedirect, eqCharacterRenderers, "Eq_character");
		
		for (int index = 0; index < 4; ++index)
		{
			eqIncreaseButtons[index] = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_Increase_" + index);
		}
		
		for (int index = 0; index < 4; ++index)
		{
			eqDecreaseButtons[index] = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_Decrease_" + index);
		}
		
		Transform equipmentMeshesRoot = equipmentRoot.Find("Eq_mesh/Eq_Equipment");
		// The slot order is weapon, hat, armor, accessory 1, accessory 2, matching
		// Occupation.Equipment indices 0 to 4 as IsSlotForItem uses them.
		MakeEquipmentRenderers(equipmentMeshesRoot, eqEquipmentSlots, "Eq_", string.Empty, true);
		
		Transform arrowButtonRef = interfaceRoot.FindChild("ArrowUp");
		
		// Five bouncing arrows, each parented under a slot anchor. UpdateEquipArrows shows those
		// whose slot accepts the selected inventory item.
		for (int index = 0; index < 5; ++index)
		{
			Transform arrowButton = (Transform)Instantiate(arrowButtonRef);
			eqEquipArrowButtons[index] = arrowButton;
			
			Transform parent = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_arrow_" + index);
			arrowButton.parent = parent;
			
			arrowButton.localPosition = new Vector3(0.4f, 0, 0);
			
			iTween.MoveBy(arrowButton.gameObject, iTween.Hash(new object[]{"y", -(0.3f), "time", 0.2f, "easetype", iTween.EaseType.easeInOutSine, "looptype", iTween.LoopType.pingPong}));
			
			SetRender(arrowButton, false);
		}
		
		eqCategoryRenderers[0] = equipmentRoot.FindChild("Eq_mesh/Eq_animate/Eq_drink_mesh").renderer as SkinnedMeshRenderer;
		eqCategoryRenderers[1] = equipmentRoot.FindChild("Eq_mesh/Eq_animate/Eq_weapon_mesh").renderer as SkinnedMeshRenderer;
		eqCategoryRenderers[2] = equipmentRoot.FindChild("Eq_mesh/Eq_animate/Eq_equipment_mesh").renderer as SkinnedMeshRenderer;
		eqCategoryRenderers[3] = equipmentRoot.FindChild("Eq_mesh/Eq_animate/Eq_accessory_mesh").renderer as SkinnedMeshRenderer;
		
		for (int index = 0; index < 4; ++index)
		{
			SetCollider(eqCategoryRenderers[index], false, 10);
		}
		
		uiEqMaxiCoinLogoBackgroundRenderer = equipmentRoot.FindChild("Eq_mesh/Eq_animate/Eq_bigCoinIcon_mesh").renderer as SkinnedMeshRenderer;
		SetCollider(uiEqMaxiCoinLogoBackgroundRenderer, false, 10);
		uiEqMaxiCoinLogoBackgroundRenderer.enabled = false;
		
		uiEqUpgradeRenderer = equipmentRoot.FindChild("Eq_mesh/Eq_animate/Eq_upgrade_mesh").renderer as SkinnedMeshRenderer;
		// The upgrade label bobs because its first bone is tweened. SetOption pauses or restarts
		// that tween as it hides or shows the mesh.
		iTween.MoveBy(uiEqUpgradeRenderer.bones[0].gameObject, iTween.Hash(new object[]{"y", -(0.3f), "time", 0.2f, "easetype", iTween.EaseType.easeInOutSine, "looptype", iTween.LoopType.pingPong}));
		SetOption(uiEqUpgradeRenderer, false);
		
		Transform itemMesheParent = equipmentRoot.FindChild("Eq_mesh/Eq_Items");
		// Finds Eq_item01 to Eq_item15 as the 15 inventory cells.
		MakeChildRenderersDefault(itemMesheParent, eqItems, "Eq_item", string.Empty, true, false, 1);
		
		Transform nonActiveSlotsRef = interfaceRoot.FindChild("non_activity");
		
		// Each inventory cell gets a hidden overlay, centred on its mesh bounds at z = -8.
		// UpdateInactiveFrames shows it when the selected character cannot use the item in that
		// cell.
		for (int index = 0; index < 15; ++index)
		{
			Transform nonActiveSlot = (Transform)Instantiate(nonActiveSlotsRef);
			eqFrames[index] = nonActiveSlot.renderer;
			
			Transform originalParent = eqItems[index].transform;
			
			Vector3 deltaToCenter = eqItems[index].bounds.center - originalParent.position;
			
			nonActiveSlot.parent = originalParent;
			
			nonActiveSlot.localPosition = new Vector3(deltaToCenter.x, deltaToCenter.y, -8f);
			
			nonActiveSlot.renderer.enabled = false;
		}
		
		eqItemCoinVitalsFront = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_coin");
		eqItemStatHP = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_HP");
		eqItemStatAP = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_AP");
		eqItemStatDP = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_DP");
		eqItemLevelVitalsFront = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_Level");
		eqItemNameVitalsFront = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_name");
		eqItemClassVitalsFront = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_Class");
		eqItemName = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_itemName");
		eqItemDesc = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_itemDesc");

		eqItemStatPositions[0] = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_attribute_0");
		eqItemStatPositions[1] = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_attribute_1");
		
		eqItemStatIconPositions[0] = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_attIcon_0");
		eqItemStatIconPositions[1] = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_attIcon_1");
		
		eqItemVitalsFrontRoot = equipmentRoot.FindChild("Eq_root/Eq_back/Eq_CharBase");
		
		eqEquipmentHintRenderer = equipmentRoot.FindChild("Eq_mesh/Eq_non_anmate/Eq_hints_mesh").renderer as SkinnedMeshRenderer;
		SetColliderWithghostMask(eqEquipmentHintRenderer, false, 10);
	}
	
	void EquipedSelection (Transform objHit, ref RaycastHit hit)
	{
		// The checks run in order and stop at the first one that handles the tap: team portrait,
		// category tab, equipment slot, inventory cell, upgrade coin, confirm yes, confirm no,
		// hint.
		bool handled = false;
		
		{
			bool changed;
			// A copy of the index is passed, so a tap on an empty team slot is detected but not
			// stored.
			int charIndex = equipChosenCharIndex;
			handled = FindCharacterRendererIndex(eqCharacterRenderers, objHit, ref charIndex, out changed);
			
			if (handled && changed)
			{
				int memberId = sess.Team[charIndex];
				if (memberId != -1)
				{
					equipChosenCharIndex = charIndex;
					SelectCharacter(eqCharacterRenderers[equipChosenCharIndex], eqItemVitalsFrontRoot, true, -7f);
					SetPunch(grayScaleSelect, false, false);
					
					// An inventory selection survives a change of character, so a picked item can
					// be compared against another member. An equipment-slot selection is cleared
					// because it belonged to the previous character.
					if (!hasDragOutItem)
					{
						ResetTouchVariables();
					}
					
					UpdateEquipmentTextures(eqEquipmentSlots);
					
					if (selectedItemIndex > 0)
					{
						UpdateStateText(true);
						UpdateEquipArrows(true);
					}
					
					UpdateInventoryTextures(eqItems);
					UpdateInactiveFrames(eqFrames);
					UpdateCharacterColors(eqCharacterRenderers, true);
				}
			}
		}
		
		if (!handled)
		{
			for (int index = 0; index < 4; ++index)
			{
				if (eqCategoryRenderers[index].transform == objHit)
				{
					// Changing category clears the selection and redraws the 15 cells from that
					// category's inventory.
					SetPunch(eqCategoryRenderers[index], true, false);
					selectedCategoryIndex = index;
					ResetTouchVariables();
					UpdateInventoryTextures(eqItems);
					UpdateInactiveFrames(eqFrames);
					UpdateCharacterColors(eqCharacterRenderers, true);
					handled = true;
					break;
				}
			}
		}
		
		if (!handled)
		{
			// Slot taps keep every portrait at the normal tint. Inventory taps dim members who
			// cannot use the item.
			handled = SelectEquipmentItem(eqEquipmentSlots, objHit, ref hit, false);
			if (handled)
			{
				UpdateCharacterColors(eqCharacterRenderers, true);
			}
		}
		
		if (!handled)
		{
			handled = SelectInventoryItem(eqItems, objHit, ref hit, true, false);
			if (handled)
			{
				UpdateCharacterColors(eqCharacterRenderers, false);
			}
		}
		
		if (!handled)
		{
			// The upgrade coin reacts only while it is visible; UpdateStateText sets its
			// visibility.
			if (uiEqMaxiCoinLogoBackgroundRenderer.transform == objHit && uiEqMaxiCoinLogoBackgroundRenderer.enabled)
			{
				ShowConfirmation(true, 2);
				handled = true;
			}
		}
		
		if (!handled)
		{
			// Yes on the confirmation box pays for the upgrade, applies it, then hides the box.
			if (confirmationYesButton == objHit)
			{
				PlaySound(5);
				UpgradeSelectedItem();
				ShowConfirmation(false);
				handled = true;
			}
		}
		
		if (!handled && confirmationNoButton == objHit)
		{
			ShowConfirmation(false);
			handled = true;
		}
		
		if (!handled)
		{
			if (eqEquipmentHintRenderer.transform == objHit)
			{
				ShowHouseHint(GameData.HouseType.Equip);
			}
		}
	}
	
	void findLoadVars ()
	{
		uiLoadSave = interfaceRoot.Find("Load_Save");
		
		loadSaveDelta[1] = uiLoadSave.localPosition;
		loadSaveDelta[0] = new Vector3(6, 0, 0);
		
		Transform loadSaveRoot = uiLoadSave;
		Transform lSave = loadSaveRoot.FindChild("L_mesh/L_animate");
		// Finds L_Save1_mesh to L_Save4_mesh and L_Delete1_mesh to L_Delete4_mesh, one pair per
		// save slot.
		MakeChildRenderersDefault(lSave, lSaveMeshes, "L_Save", "_mesh", true, false, 1);
		MakeChildRenderersDefault(lSave, lDeleteMeshes, "L_Delete", "_mesh", false, false, 1);
		
		Transform defaultText = GameObject.Find("DefaultText").transform;
		
		// For slot 0 the anchors are L_Save1/L_New01, L_Name01 and L_Time01, and each gets its own
		// text clone.
		for (int index = 0; index < 4; ++index)
		{
			#region create new save text
			string newSlotPath = "L_root/L_back/L_Save" + (index + 1) + "/L_New0" + (index + 1);
			
			Transform newSlot = loadSaveRoot.FindChild(newSlotPath);
			
			lSaveNewTexts[index] = ((Transform)Instantiate(defaultText)).GetComponent<TextMesh>();
			lSaveNewTexts[index].gameObject.name = "Text of new slot " + index;
			SetTextToNewParent(newSlot, lSaveNewTexts[index]);	
			#endregion
			
			#region character name
			string characterNameSpotPath = "L_root/L_back/L_Save" + (index + 1) + "/L_Name0" + (index + 1);
			
			Transform characterNameSpot = loadSaveRoot.FindChild(characterNameSpotPath);
			
			lNameTexts[index] = ((Transform)Instantiate(defaultText)).GetComponent<TextMesh>();
			lNameTexts[index].gameObject.name = "Text of load slot " + index;
			SetTextToNewParent(characterNameSpot, lNameTexts[index]);
			#endregion
			
			#region character log time
			string characterPlayingTime = "L_root/L_back/L_Save" + (index + 1) + "/L_Time0" + (index + 1);
			Transform characterPlayingTimeSpot = loadSaveRoot.FindChild(characterPlayingTime);
			
			lTimeTexts[index] = ((Transform)Instantiate(defaultText)).GetComponent<TextMesh>();
			lTimeTexts[index].gameObject.name = "Text of play time of slot " + index;
			SetTextToNewParent(characterPlayingTimeSpot, lTimeTexts[index]);
			#endregion
		}
		
		lNewSlots = loadSaveRoot.FindChild("L_mesh/L_non_animate/L_Load_mesh");
		SetCollider(lNewSlots.renderer as SkinnedMeshRenderer, false, 10);
		
		lYes = loadSaveRoot.FindChild("L_mesh/L_animate/L_Yes_mesh").renderer as SkinnedMeshRenderer;
		lNo = loadSaveRoot.FindChild("L_mesh/L_animate/L_No_mesh").renderer as SkinnedMeshRenderer;
		SetCollider(lYes, false, 10);
		SetCollider(lNo, false, 10);
		
		// Starts with the yes and no buttons hidden and no dialog open.
		SetStateConfirmationFor(false);
	}
	#endregion
	
	#region dialogs
	void SetStateConfirmationFor (bool show)
	{
		// Reuses the town hint panel as the delete prompt by sliding it to x = 0. Hiding restores
		// its stored x.
		if (show)
		{
			GameUtil.SetPositionX(hintsTown, 0f);
		}
		else
		{
			GameUtil.SetPositionX(hintsTown, hintsTownPos.x);
		}
		
		if (show)
		{
			hintsTownMapText.text = GameUtil.GetTripleLang(otherTexts["ConfirmDelete"]);
		}
		
		lYes.enabled = show;
		lNo.enabled = show;
		lYes.collider.enabled = show;
		lNo.collider.enabled = show;
		
		// Tells LoadSelectuion whether yes and no answer this prompt or the skip-tutorial prompt.
		// It is set true here and false when the skip prompt opens.
		if (show)
		{
			confirmingDelete = true;
		}
		
		hasDialogState = show;
	}
	
	void ShowConfirmation (bool show, int confirmType = -1)
	{
		if (show)
		{
			confirmationRoot.position = confirmationBoxPositions[0];
		}
		else
		{
			confirmationRoot.position = confirmationBoxPositions[1];
		}
		
		// The texts are refreshed only while an item is selected. confirmType 0 shows the buy
		// price, 1 the sell price and 2 the upgrade cost. The default -1, used when hiding, leaves
		// the texts as they were.
		ItemData item = null;
		if (selectedItemIndex > 0)
		{
			item = sess.Items[selectedItemIndex];
		}
		
		if (item != null)
		{
			SetSelectedItemRenderer(confirmationItemTexture, selectedItemIndex, true);
			confirmationItemText.text = GameUtil.GetTripleLang(item.ItemName);
			
			switch (confirmType)
			{
			case 0:
				confirmationCostText.text = GameUtil.Num2Text(item.Price);
				confirmationQuestionText.text = GameUtil.GetTripleLang(otherTexts["ConfirmPurchase"]);
				break;
				
			case 1:
				confirmationCostText.text = GameUtil.Num2Text(GetSellPrice(item));
				confirmationQuestionText.text = GameUtil.GetTripleLang(otherTexts["ConfirmSell"]);
				break;
				
			case 2:
				confirmationCostText.text = GameUtil.Num2Text(item.UpgradeCost);
				confirmationQuestionText.text = GameUtil.GetTripleLang(otherTexts["ConfirmUpgrade"]);
				break;
			}
		}
		
		hasDialogState = show;
	}
	
	void ShowSkipTutorialConfirmation (bool show)
	{
		// Shares the yes and no meshes with the delete prompt. Setting confirmingDelete to false
		// routes their taps to the tutorial choice.
		ShowHint(show, otherTexts["SkipTutorial"], false);
		
		lYes.enabled = show;
		lNo.enabled = show;
		lYes.collider.enabled = show;
		lNo.collider.enabled = show;
		
		if (show)
		{
			confirmingDelete = false;
		}
		
		hasDialogState = show;
	}
	
	void ShowHint (bool show, string text = null, bool toFront = false)
	{
		if (show)
		{
			GameUtil.SetPositionX(hintsTown, 0f);
			// toFront pulls the panel to z = -6 so it covers the screen's UI. Hiding always
			// restores both x and z.
			if (toFront)
			{
				GameUtil.SetPositionZ(hintsTown, -6f);
			}
		}
		else
		{
			GameUtil.SetPositionX(hintsTown, hintsTownPos.x);
			GameUtil.SetPositionZ(hintsTown, hintsTownPos.z);
		}
		
		if (show && text != null)
		{
			hintsTownMapText.text = GameUtil.GetTripleLang(text);
		}
		
		hasDialogState = show;
	}
	
	void ShowHintPopup (bool show, bool top, string text = null)
	{
		// The bottom popup is index 0 and the top popup is index 1.
		if (top)
		{
			hintPopupIndex = 1;
		}
		else
		{
			hintPopupIndex = 0;
		}
		
		if (show)
		{
			GameUtil.SetPositionX(hintPopups[hintPopupIndex], 0f);
		}
		else
		{
			GameUtil.SetPositionX(hintPopups[hintPopupIndex], hintPopupPositions[hintPopupIndex].x);
		}
		
		if (show && text != null)
		{
			hintPopupTexts[hintPopupIndex].text = GameUtil.GetTripleLang(text);
		}
		
		hasDialogState = show;
	}
	#endregion
	
	void LoadSelectuion (Transform objHit)
	{
		bool handled = false;
		
		// While yes and no are visible, only they respond. Otherwise a tap picks a save slot or
		// its delete button.
		if (lYes.enabled)
		{
			if (objHit == lYes.transform)
			{
				// Yes on the delete prompt removes the slot and refreshes the labels and delete
				// buttons. Yes on the tutorial prompt skips the tutorial; No starts it.
				if (confirmingDelete)
				{
					SetStateConfirmationFor(false);
					GameData.DeleteSlot(deleteSlotIndex);
					SetupLoadColumns();
					UpdateDeleteButtons();
				}
				else
				{
					ShowSkipTutorialConfirmation(false);
					SkipTutorial();
				}
			}
			
			if (objHit == lNo.transform)
			{
				if (confirmingDelete)
				{
					SetStateConfirmationFor(false);
				}
				else
				{
					ShowSkipTutorialConfirmation(false);
					StartTutorialLevel();
				}
			}
		}
		else
		{
			for (int index = 0; index < 4; ++index)
			{
				if (lSaveMeshes[index].transform == objHit)
				{
					// The chosen slot is stored before the punch, so OnSlotChosen, called after
					// it, loads or creates that slot.
					sess.LastSlot = index;
					PlaySound(0);
					StartCoroutine(PunchThenCallback(lSaveMeshes[index], new Callback(OnSlotChosen), null, false));
					handled = true;
					break;
				}
			}
			
			if (!handled)
			{
				for (int index = 0; index < 4; ++index)
				{
					if (lDeleteMeshes[index].transform == objHit)
					{
						// Delete buttons are hidden on empty slots, and hidden ones ignore taps.
						if (lDeleteMeshes[index].enabled)
						{
							deleteSlotIndex = index;
							PlaySound(0);
							StartCoroutine(PunchThenCallback(lDeleteMeshes[index], null, null, false));
							SetStateConfirmationFor(true);
							handled = true;
							break;
						}
					}
				}
			}
		}
	}
	
	void findMapVars ()
	{
		uiMap = interfaceRoot.Find("Map");
		
		mapDelta[1] = uiMap.localPosition;
		mapDelta[0] = new Vector3(6, 0, 0);
		
		Transform mapRoot = uiMap;

		for (int index = 0; index < 3; ++index)
		{
			// The three pages are laid side by side, 14 units apart, inside the map root.
			uiMaps[index] = mapRoot.FindChild("M_root/M_back/All_Map 1/M_map_0" + index);
			GameUtil.SetLocalPositionX(uiMaps[index], 14f * index);
		}
		
		uiMapRoot = mapRoot.FindChild("M_root/M_back/All_Map 1");
		mapRootOrigPos = uiMapRoot.localPosition;
		
		Transform pinRedirect = mapRoot.FindChild("M_mesh/All_Map");
		// Stage pins are M_Stage00 to M_Stage34 (two digits, counting from 0). Arena pins are
		// M_GoldenPin1 to 3. The page arrows M_next and M_back are optional, and their entries
		// stay null where the scene has none.
		MakeChildRenderersDefault(pinRedirect, maps, "M_Stage", string.Empty, true, false, 0);
		MakeChildRenderersDefault(pinRedirect, goldenPins, "M_GoldenPin", string.Empty, false, false, 1);
		MakeChildRenderersDefault(pinRedirect, frontMaps, "M_next", string.Empty, false, true, 1);
		MakeChildRenderersDefault(pinRedirect, backMaps, "M_back", string.Empty, false, true, 1);
		
		visitedMapGoRenderer = mapRoot.FindChild("M_mesh/M_animate/M_Go_Gun_mesh").renderer as SkinnedMeshRenderer;
		SetCollider(visitedMapGoRenderer, false, 10);
		
		goAnimateRenderer = mapRoot.FindChild("M_mesh/M_animate/M_Go_mesh").renderer as SkinnedMeshRenderer;
		// The go label bobs sideways and is paused while no pin is chosen.
		iTween.MoveBy(goAnimateRenderer.bones[0].gameObject, iTween.Hash(new object[]{"x", 0.3f, "time", 0.2f, "easetype", iTween.EaseType.easeInOutSine, "looptype", iTween.LoopType.pingPong}));
		SetOption(goAnimateRenderer, false);
		
		Transform colorTitleText = GameObject.Find("ColorTitleText").transform;
		Transform descriptionText = GameObject.Find("DescriptionText").transform;
		
		mapFrontNameText = ((Transform)Instantiate(colorTitleText)).GetComponent<TextMesh>();
		mapFrontNameText.gameObject.name = "Text of stage name";
		
		Transform mapNameFrontRoot = mapRoot.FindChild("M_root/M_back/M_name");
		SetTextToNewParent(mapNameFrontRoot, mapFrontNameText);
		mapFrontNameText.renderer.enabled = false;
		
		mapFrontDescText = ((Transform)Instantiate(descriptionText)).GetComponent<TextMesh>();
		mapFrontDescText.gameObject.name = "Text of stage desc";
		
		Transform mapDescFrontRoot = mapRoot.FindChild("M_root/M_back/M_desc");
		SetTextToNewParent(mapDescFrontRoot, mapFrontDescText);
		mapFrontDescText.renderer.enabled = false;
		
		mapHintRenderer = mapRoot.FindChild("M_mesh/All_Map/M_hints_mesh").renderer as SkinnedMeshRenderer;
		SetColliderWithghostMask(mapHintRenderer, false, 10);
	}
	
	void MapSelection (Transform objHit)
	{
		bool handled = false;
		
		if (objHit == visitedMapGoRenderer.transform)
		{
			// Go writes the pin choice to the session, then starts the battle once the punch ends.
			if (visitedMapGoRenderer.enabled)
			{
				sess.IsDirty = mapSelectedIsArena;
				sess.LastLevel = mapSelectedPinIndex;
				PlaySound(3);
				StartCoroutine(PunchThenCallback(visitedMapGoRenderer, new Callback(GoToBattle), null, false));
			}
		}
		
		if (!handled)
		{
			for (int index = 0; index < 35; ++index)
			{
				// A stage pin can be selected only while its renderer shows and its unlock stage
				// has been passed.
				if (maps[index].transform == objHit)
				{
					if (maps[index].enabled)
					{
						if (IsMapStageUnlocked(index))
						{
							mapSelectedIsArena = false;
							mapSelectedPinIndex = index;
							SetupMapSelection(false);
							handled = true;
							break;
						}
					}
				}
			}
		}
		
		if (!handled)
		{
			for (int index = 0; index < 3; ++index)
			{
				if (goldenPins[index].transform == objHit)
				{
					if (goldenPins[index].enabled)
					{
						if (IsArenaUnlocked(index))
						{
							mapSelectedIsArena = true;
							mapSelectedPinIndex = index;
							SetupMapSelection(false);
							handled = true;
							break;
						}
					}
				}
			}
		}
		
		if (!handled)
		{
			for (int index = 0; index < 3; ++index)
			{
				// Page arrows clear the pin choice and slide one page to the right (1) or the left
				// (-1).
				if (frontMaps[index] != null)
				{
					if (frontMaps[index].transform == objHit)
					{
						SetupMapSelection(true);
						StartCoroutine(SlideMap(1));
						handled = true;
						break;
					}
				}
			}
		}
		
		if (!handled)
		{
			for (int index = 0; index < 3; ++index)
			{
				if (backMaps[index] != null)
				{
					if (backMaps[index].transform == objHit)
					{
						SetupMapSelection(true);
						StartCoroutine(SlideMap(-1));
						handled = true;
						break;
					}
				}
			}
		}
		
		if (!handled)
		{
			if (mapHintRenderer.transform == objHit)
			{
				ShowHouseHint(GameData.HouseType.Map);
			}
		}
	}
	
	void findBuyVars ()
	{
		// Builds the buy screen from a prefab under Resources, parents it to the interface, and
		// parks it 13 units up, its hidden position.
		UnityEngine.Object buyPrefab = Resources.Load("Interface/Buy");
		UnityEngine.Object buyObject = Instantiate(buyPrefab);
		uiBuy = (buyObject as GameObject).transform;
		
		buyDelta[1] = new Vector3(0, 13, 0);
		buyDelta[0] = new Vector3(0, 0, 0);
		
		uiBuy.parent = interfaceRoot;
		uiBuy.localPosition = buyDelta[1];
		
		buyExitRenderer = uiBuy.FindChild("actual/B_mesh/exitMesh").renderer as SkinnedMeshRenderer;
		buyGameMesh = uiBuy.FindChild("actual/B_mesh/buyGameMesh");
	}
	
	void BuySelection (Transform objHit)
	{
	}
	
	void findRecruitVars ()
	{
		uiRecruit = interfaceRoot.Find("Recruit");
		
		recruitDelta[1] = uiRecruit.localPosition;
		// The recruit screen shows at the origin and hides at its scene position.
		recruitDelta[0] = new Vector3(0, 0, 0);
		
		Transform recruitRoot = uiRecruit;
		Transform equipmentRedirect = recruitRoot.Find("Re_mesh/Re_character_mesh");
		MakeEquipmentRenderers(equipmentRedirect, recruitEquipmentRenderers, "Re_", "_mesh", true);
		
		recruitCharBase = recruitRoot.FindChild("Re_root/Re_back/Re_CharBase");
		recruitCoin = recruitRoot.FindChild("Re_root/Re_back/Re_coin");
		recruitCharStatHP = recruitRoot.FindChild("Re_root/Re_back/Re_HP");
		recruitCharStatAP = recruitRoot.FindChild("Re_root/Re_back/Re_AP");
		recruitCharStatDP = recruitRoot.FindChild("Re_root/Re_back/Re_DP");
		
		recruitCostRenderer = recruitRoot.FindChild("Re_mesh/Re_non_animate/Re_team/Recoin_mesh").renderer as SkinnedMeshRenderer;
		
		recruitCost = recruitRoot.FindChild("Re_root/Re_cost");
		recruitCharLevel = recruitRoot.FindChild("Re_root/Re_back/Re_Level");
		recruitCharName = recruitRoot.FindChild("Re_root/Re_back/Re_name");
		recruitCharClass = recruitRoot.FindChild("Re_root/Re_back/Re_Class");
		// Re_Class and Re_class are separate anchors. The second one holds the name shown above
		// the bio.
		recruitCharSubclass = recruitRoot.FindChild("Re_root/Re_back/Re_class");
		recruitCharBio = recruitRoot.FindChild("Re_root/Re_back/Re_bio");
		
		recruitLeftArrow = recruitRoot.FindChild("Re_mesh/Re_animate/Re_back_mesh").renderer as SkinnedMeshRenderer;
		recruitRightArrow = recruitRoot.FindChild("Re_mesh/Re_animate/Re_next_mesh").renderer as SkinnedMeshRenderer;
		
		SetCollider(recruitLeftArrow, false, 10);
		SetCollider(recruitRightArrow, false, 10);
		
		recruitHireButton = recruitRoot.FindChild("Re_mesh/Re_animate/Re_hire_mesh").renderer as SkinnedMeshRenderer;
		SetCollider(recruitHireButton, false, 10);
		
		recruitHintRenderer = recruitRoot.FindChild("Re_mesh/Re_non_animate/Re_team/Re_hints_mesh").renderer as SkinnedMeshRenderer;
		SetColliderWithghostMask(recruitHintRenderer, false, 10);
	}
	
	void RecruitSelection (Transform objHit)
	{
		bool handled = false;
		bool changed = false;
		
		if (!handled)
		{
			if (recruitLeftArrow.transform == objHit)
			{
				if (recruitLeftArrow.enabled)
				{
					SetPunch(recruitLeftArrow, true, false);
					recruitChosenListIndex--;
					changed = true;
					handled = true;
				}
			}
		}
		
		if (!handled)
		{
			if (recruitRightArrow.transform == objHit)
			{
				if (recruitRightArrow.enabled)
				{
					SetPunch(recruitRightArrow, true, false);
					recruitChosenListIndex++;
					changed = true;
					handled = true;
				}
			}
		}
		
		if (!handled && recruitHireButton.transform == objHit)
		{
			if (recruitHireButton.enabled)
			{
				SetPunch(recruitHireButton, true, false);
				
				Occupation character = GetSelectedCharacter();
				
				// The new hire takes the first free recruited entry. It also joins the team when a
				// team slot is free; otherwise it waits in reserve.
				int slot = Array.IndexOf<int>(sess.Recruited, -1);
				sess.Recruited[slot] = character.CharacterId;
				
				slot = Array.IndexOf<int>(sess.Team, -1);
				if (slot != -1)
				{
					sess.Team[slot] = character.CharacterId;
				}
				
				// The fee is deducted without a check here. RecruitListArrowUpdate enables the
				// hire button only when money covers the fee.
				sess.Money -= character.HireFee;
				
				PlaySound(6);
				UpdateCoinText();
				UpdateRecruitList();
				// Recording the recruitable count as seen turns off the town's new-character
				// marker.
				sess.RecruitsSeen = sess.CountRecruitable();
				
				changed = true;
				handled = true;
			}
		}
		
		if (changed)
		{
			// The index wraps around. With 3 recruits, stepping left from 0 gives 2 and stepping
			// right from 2 gives 0. After a hire shrinks the list, the index is pulled back into
			// range the same way.
			if (recruitChosenListIndex < 0)
			{
				recruitChosenListIndex = recruitNumRecruitList - 1;
			}
			
			if (recruitChosenListIndex >= recruitNumRecruitList)
			{
				recruitChosenListIndex = 0;
			}
			
			// A null target leaves the frame where it was. The call still refreshes the texts and
			// the preview for the newly chosen recruit.
			SelectCharacter(null, recruitCharBase, true, -7f);
			RecruitListArrowUpdate();
			UpdateEquipmentTextures(recruitEquipmentRenderers);
		}
		
		if (!handled)
		{
			if (recruitHintRenderer.transform == objHit)
			{
				ShowHouseHint(GameData.HouseType.Recruit);
			}
		}
	}
	
	void findShopVars ()
	{
		uiShop = interfaceRoot.Find("Shop");
		
		shopDelta[1] = uiShop.localPosition;
		shopDelta[0] = new Vector3(6, 0, 0);
		
		Transform shopRoot1 = uiShop;
		Transform characterRedirect = shopRoot1.Find("Sh_mesh/Sh_Characters");
		MakeChildRenderersDefaultByCharacterPostfix(characterRedirect, shopCharacterRenderers, "Sh_character");
		
		for (int index = 0; index < 4; ++index)
		{
			shopIncreaseButtons[index] = shopRoot1.FindChild("Sh_root/Sh_back/Sh_Increase_" + index);
		}
		
		for (int index = 0; index < 4; ++index)
		{
			shopDecreaseButtons[index] = shopRoot1.FindChild("Sh_root/Sh_back/Sh_Decrease_" + index);
		}
		
		shopCategoryRenderers[0] = shopRoot1.FindChild("Sh_mesh/Sh_animate/Sh_drink_mesh").renderer as SkinnedMeshRenderer;
		shopCategoryRenderers[1] = shopRoot1.FindChild("Sh_mesh/Sh_animate/Sh_weapon_mesh").renderer as SkinnedMeshRenderer;
		shopCategoryRenderers[2] = shopRoot1.FindChild("Sh_mesh/Sh_animate/Sh_equipment_mesh").renderer as SkinnedMeshRenderer;
		shopCategoryRenderers[3] = shopRoot1.FindChild("Sh_mesh/Sh_animate/Sh_accessory_mesh").renderer as SkinnedMeshRenderer;
		
		for (int index = 0; index < 4; ++index)
		{
			SetCollider(shopCategoryRenderers[index], false, 10);
		}
		
		shopCoinRenderer = shopRoot1.FindChild("Sh_mesh/Sh_animate/Sh_bigCoinIcon_mesh").renderer as SkinnedMeshRenderer;
		SetCollider(shopCoinRenderer, false, 10);
		shopCoinRenderer.enabled = false;
		
		buyRenderer = shopRoot1.FindChild("Sh_mesh/Sh_animate/Sh_buy_mesh").renderer as SkinnedMeshRenderer;
		// The buy and sell labels bob sideways. UpdateStateText shows one of them when that trade
		// is possible.
		iTween.MoveBy(buyRenderer.bones[0].gameObject, iTween.Hash(new object[]{"x", 0.3f, "time", 0.2f, "easetype", iTween.EaseType.easeInOutSine, "looptype", iTween.LoopType.pingPong}));
		SetOption(buyRenderer, false);
		
		sellRenderer = shopRoot1.FindChild("Sh_mesh/Sh_animate/Sh_sell_mesh").renderer as SkinnedMeshRenderer;
		iTween.MoveBy(sellRenderer.bones[0].gameObject, iTween.Hash(new object[]{"x", 0.3f, "time", 0.2f, "easetype", iTween.EaseType.easeInOutSine, "looptype", iTween.LoopType.pingPong}));
		SetOption(sellRenderer, false);
		
		Transform itemRedirect = shopRoot1.FindChild("Sh_mesh/Sh_Buy");
		// Sh_buy01 to Sh_buy09 show the shop stock. Sh_item01 to Sh_item15 show the player's
		// inventory for the same category.
		MakeChildRenderersDefault(itemRedirect, shopBuyItems, "Sh_buy", string.Empty, true, false, 1);
		
		Transform itemsRedirect = shopRoot1.FindChild("Sh_mesh/Sh_Items");
		MakeChildRenderersDefault(itemsRedirect, shopItems, "Sh_item", string.Empty, true, false, 1);
		
		shopCoin = shopRoot1.FindChild("Sh_root/Sh_back/Sh_coin");
		shopItemName = shopRoot1.FindChild("Sh_root/Sh_back/Sh_itemName");
		shopItemDesc = shopRoot1.FindChild("Sh_root/Sh_back/Sh_itemDesc");
		
		shopItemStatPositions[0] = shopRoot1.FindChild("Sh_root/Sh_back/Sh_attribute_0");
		shopItemStatPositions[1] = shopRoot1.FindChild("Sh_root/Sh_back/Sh_attribute_1");
		
		shopItemStatTypeIconPositions[0] = shopRoot1.FindChild("Sh_root/Sh_back/Sh_attIcon_0");
		shopItemStatTypeIconPositions[1] = shopRoot1.FindChild("Sh_root/Sh_back/Sh_attIcon_1");
		
		shopHintRenderer = shopRoot1.FindChild("Sh_mesh/Sh_non_animate/Sh_hints_mesh").renderer as SkinnedMeshRenderer;
		SetColliderWithghostMask(shopHintRenderer, false, 10);
	}
	
	void ShopSelection (Transform objHit, ref RaycastHit hit)
	{
		bool handled = false;
		
		if (!handled)
		{
			for (int index = 0; index < 4; ++index)
			{
				if (shopCategoryRenderers[index].transform == objHit)
				{
					SetPunch(shopCategoryRenderers[index], true, false);
					selectedCategoryIndex = index;
					ResetTouchVariables();
					UpdateInventoryTextures(shopItems);
					UpdateShopStockTextures(shopBuyItems);
					UpdateCharacterColors(shopCharacterRenderers, true);
					handled = true;
					break;
				}
			}
		}
		
		if (!handled)
		{
			// Stock cells are selected with hasDragOutItem false and inventory cells with it true.
			// That flag later decides buy versus sell.
			handled = SelectShopItem(shopBuyItems, objHit, ref hit, false);
			if (handled)
			{
				UpdateCharacterColors(shopCharacterRenderers, false);
			}
		}
		
		if (!handled)
		{
			handled = SelectInventoryItem(shopItems, objHit, ref hit, false, false);
			if (handled)
			{
				UpdateCharacterColors(shopCharacterRenderers, false);
			}
		}
		
		if (!handled)
		{
			if (shopCoinRenderer.transform == objHit)
			{
				if (shopCoinRenderer.enabled)
				{
					// The coin opens the sell prompt for an inventory item and the buy prompt for
					// a stock item.
					if (hasDragOutItem)
					{
						ShowConfirmation(true, 1);
					}
					else
					{
						ShowConfirmation(true, 0);
					}
					handled = true;
				}
			}
		}
		
		if (!handled)
		{
			if (confirmationYesButton == objHit)
			{
				PlaySound(5);
				// The same flag decides again whether Yes sells or buys.
				if (hasDragOutItem)
				{
					SellSelectedItem();
				}
				else
				{
					BuySelectedItem();
				}
				ShowConfirmation(false);
				handled = true;
			}
		}
		
		if (!handled)
		{
			if (confirmationNoButton == objHit)
			{
				ShowConfirmation(false);
				handled = true;
			}
		}
		
		if (!handled)
		{
			if (shopHintRenderer.transform == objHit)
			{
				ShowHouseHint(GameData.HouseType.Shop);
			}
		}
	}
	
	void findTeamVars ()
	{
		teamRoot = interfaceRoot.Find("Team");
		
		teamDelta[1] = teamRoot.localPosition;
		teamDelta[0] = new Vector3(6, 0, 0);
		
		Transform teamRoot1 = teamRoot;
		Transform characterRedirect = teamRoot1.Find("Te_mesh/Te_mesh 1/Te_Characters");
		MakeChildRenderersDefaultByCharacterPostfix(characterRedirect, teamCharacterRenderers, "Te_character");
		
		teamCharStatHP = teamRoot1.FindChild("Te_root/Te_back/Te_HP");
		teamCharStatAP = teamRoot1.FindChild("Te_root/Te_back/Te_AP");
		teamCharStatDP = teamRoot1.FindChild("Te_root/Te_back/Te_DP");
		teamCharLevel = teamRoot1.FindChild("Te_root/Te_back/Te_Level");
		teamCharName = teamRoot1.FindChild("Te_root/Te_back/Te_name");
		teamCharClass = teamRoot1.FindChild("Te_root/Te_back/Te_Class");
		teamCharBase = teamRoot1.FindChild("Te_root/Te_back/Te_CharBase");
		
		Transform recruitedCharEquipmentRedirect = teamRoot1.Find("Te_mesh/Te_mesh 1/Te_RecruitEquipment");
		MakeEquipmentRenderers(recruitedCharEquipmentRedirect, teamEquipmentRenderers, "Te_", "_mesh", false);
		
		Transform teamatesRedirect = teamRoot1.Find("Te_mesh/Te_mesh 1/Te_Teamates");
		
		// The reserve portraits are Te_character1 to Te_character12, one per recruit slot.
		for (int index = 0; index < 12; ++index)
		{
			string temp = string.Format("Te_character{0}", index + 1);
			
			teamReserveCharacterRenderers[index] = teamatesRedirect.Find(temp).renderer as SkinnedMeshRenderer;
			SetCollider(teamReserveCharacterRenderers[index], false, 10);
		}
		
		// The reserve scroll arrows start hidden.
		equipedReserveArrowBar0 = teamRoot1.Find("Te_mesh/Te_mesh 1/Te_animate/Te_back_mesh").renderer as SkinnedMeshRenderer;
		equipedReserveArrowBar0.enabled = false;
		equipedReserveArrowBar1 = teamRoot1.Find("Te_mesh/Te_mesh 1/Te_animate/Te_next_mesh").renderer as SkinnedMeshRenderer;
		equipedReserveArrowBar1.enabled = false;
		
		teamInIndicator = interfaceRoot.Find("In").renderer;
		teamOutIndicator = interfaceRoot.Find("Out").renderer;
		
		teamHintRenderer = teamRoot1.FindChild("Te_mesh/Te_mesh 1/Te_non_animate/Te_hints_mesh").renderer as SkinnedMeshRenderer;
		SetColliderWithghostMask(teamHintRenderer, false, 10);
	}
	
	void TeamSelection (Transform objHit)
	{
		bool handled = false;
		// Remembers which list was active, so switching between team and reserve counts as a
		// change even at the same index.
		bool wasReserveSelected = teamReserveSelected;
		
		// Move indicators are hidden on every tap and shown again only for the new selection.
		teamOutIndicator.enabled = false;
		
		if (!handled)
		{
			bool changed;
			handled = FindCharacterRendererIndex(teamCharacterRenderers, objHit, ref equipChosenCharIndex, out changed);
			
			if (handled)
			{
				teamReserveSelected = false;
			}
			
			if ((handled && changed) || wasReserveSelected != teamReserveSelected)
			{
				SelectCharacter(teamCharacterRenderers[equipChosenCharIndex], teamCharBase, true, -7f);
				SetPunch(grayScaleSelect, false, false);
				UpdateEquipmentTextures(teamEquipmentRenderers);
				ShowTeamMoveIndicator(false);
			}
			
			// A second tap on the selected team member moves it to the reserve. This is allowed
			// only while more than one member would remain.
			if (handled && !changed && wasReserveSelected == teamReserveSelected)
			{
				Occupation character = GetSelectedCharacter();
				if (character != null)
				{
					if (CanMoveTeamMember(false))
					{
						sess.Team[equipChosenCharIndex] = -1;
						UpdateReserveList();
						SetupReserveMemberTextures();
						SetupTeamMemberTextures(teamCharacterRenderers);
						SelectCharacter(teamCharacterRenderers[equipChosenCharIndex], teamCharBase, true, -7f);
						UpdateEquipmentTextures(teamEquipmentRenderers);
					}
				}
			}
		}
		
		teamInIndicator.enabled = false;
		
		if (!handled)
		{
			bool changed;
			handled = FindCharacterRendererIndex(teamReserveCharacterRenderers, objHit, ref reserveChosenIndex, out changed);
			
			if (handled)
			{
				teamReserveSelected = true;
			}
			
			if ((handled && changed) || wasReserveSelected != teamReserveSelected)
			{
				SelectCharacter(teamReserveCharacterRenderers[reserveChosenIndex], teamCharBase, false, -7f);
				SetPunch(grayscaleSmallSelect, false, false);
				UpdateEquipmentTextures(teamEquipmentRenderers);
				ShowTeamMoveIndicator(true);
			}
			
			// A second tap on the selected reserve member moves it into the first free team slot
			// and selects it there.
			if (handled && !changed && wasReserveSelected == teamReserveSelected)
			{
				Occupation character = GetSelectedCharacter();
				if (character != null)
				{
					if (CanMoveTeamMember(true))
					{
						int slot = Array.IndexOf<int>(sess.Team, -1);
						sess.Team[slot] = character.CharacterId;
						UpdateReserveList();
						SetupReserveMemberTextures();
						reserveChosenIndex = 0;
						teamReserveSelected = false;
						equipChosenCharIndex = slot;
						ShowTeamMoveIndicator(false);
						SetupTeamMemberTextures(teamCharacterRenderers);
						SelectCharacter(teamCharacterRenderers[equipChosenCharIndex], teamCharBase, true, -7f);
						UpdateEquipmentTextures(teamEquipmentRenderers);
					}
				}
			}
		}
		
		if (!handled)
		{
			if (teamHintRenderer.transform == objHit)
			{
				ShowHouseHint(GameData.HouseType.Team);
			}
		}
	}
	
	void findTrainVars ()
	{
		uiTrain = interfaceRoot.Find("Trainer");
		
		trainDelta[1] = uiTrain.localPosition;
		trainDelta[0] = new Vector3(6, 0, 0);
		
		Transform trainRoot = uiTrain;
		Transform charactersRedirect = trainRoot.Find("T_mesh/T_Characters");
		MakeChildRenderersDefaultByCharacterPostfix(charactersRedirect, trainCharacterRenderers, "T_character");

		for (int index = 0; index < 4; ++index)
		{
			trainNewMarkers[index] = charactersRedirect.Find("T_new_mesh" + index).renderer as SkinnedMeshRenderer;
		}
		
		Transform trainerAbilityRedirect = trainRoot.FindChild("T_mesh/T_Ability/T_ability");
		// Finds T_ability1 to T_ability18, with numbers that are not zero-padded.
		MakeChildRenderersDefault(trainerAbilityRedirect, trainPlayerAbilityMeshes, "T_ability", string.Empty, false, false, 1);
		
		for (int index = 0; index < 19; ++index)
		{
			Transform child = trainRoot.FindChild("T_mesh/T_Ability/T_tube/T_tube" + (index + 1));
			trainTubeMaterials[index] = child.renderer.material;
		}
		
		// Table from tube to ability position. For example, tubes 3 and 6 both light when position
		// 3 is learned, and tube 18 follows position 12.
		tubeAbilityIndex[0] = 0;
		tubeAbilityIndex[1] = 0;
		tubeAbilityIndex[2] = 0;
		tubeAbilityIndex[4] = 1;
		tubeAbilityIndex[5] = 1;
		tubeAbilityIndex[3] = 3;
		tubeAbilityIndex[6] = 3;
		tubeAbilityIndex[7] = 4;
		tubeAbilityIndex[9] = 5;
		tubeAbilityIndex[11] = 6;
		tubeAbilityIndex[13] = 7;
		tubeAbilityIndex[8] = 8;
		tubeAbilityIndex[10] = 9;
		tubeAbilityIndex[12] = 10;
		tubeAbilityIndex[14] = 11;
		tubeAbilityIndex[18] = 12;
		tubeAbilityIndex[15] = 13;
		tubeAbilityIndex[16] = 14;
		tubeAbilityIndex[17] = 15;
		
		learnButton = trainRoot.Find("T_mesh/T_animate/T_learn").renderer as SkinnedMeshRenderer;
		equipButton = trainRoot.Find("T_mesh/T_animate/T_equip").renderer as SkinnedMeshRenderer;
		detachButton = trainRoot.Find("T_mesh/T_animate/T_detach").renderer as SkinnedMeshRenderer;
		
		SetCollider(learnButton, false, 10);
		SetCollider(equipButton, false, 10);
		SetCollider(detachButton, false, 10);
		
		Transform defaultText = GameObject.Find("DefaultText").transform;
		Transform colorTitleText = GameObject.Find("ColorTitleText").transform;
		Transform descriptionText = GameObject.Find("DescriptionText").transform;
		
		trainLevel = trainRoot.Find("T_root/T_back/T_level");
		
		abilityPointText = ((Transform)Instantiate(defaultText)).GetComponent<TextMesh>();
		abilityPointText.gameObject.name = "Text of Ability point";
		SetTextToNewParent(trainRoot.Find("T_root/T_back/T_ability_point"), abilityPointText);
		
		equippedAbilityCountText = ((Transform)Instantiate(defaultText)).GetComponent<TextMesh>();
		equippedAbilityCountText.gameObject.name = "Text of equipped ability";
		SetTextToNewParent(trainRoot.Find("T_root/T_back/T_equiped_abilty"), equippedAbilityCountText);
		
		abilityNameText = ((Transform)Instantiate(colorTitleText)).GetComponent<TextMesh>();
		abilityNameText.gameObject.name = "Text of Ability name";
		SetTextToNewParent(trainRoot.Find("T_root/T_back/T_name"), abilityNameText);
		
		abilityDescText = ((Transform)Instantiate(descriptionText)).GetComponent<TextMesh>();
		abilityDescText.gameObject.name = "Text of Ability description";
		SetTextToNewParent(trainRoot.Find("T_root/T_back/T_discription"), abilityDescText);
		
		trainHintRenderer = trainRoot.FindChild("T_mesh/T_Ability/T_ability/T_hints_mesh").renderer as SkinnedMeshRenderer;
		SetColliderWithghostMask(trainHintRenderer, false, 10);
	}
	
	void TrainerSelection (Transform objHit)
	{
		bool handled = false;
		
		{
			bool changed;
			// As on the equipment screen, a tap on an empty team slot is ignored.
			int charIndex = equipChosenCharIndex;
			handled = FindCharacterRendererIndex(trainCharacterRenderers, objHit, ref charIndex, out changed);
			
			if (handled && changed)
			{
				int memberId = sess.Team[charIndex];
				if (memberId != -1)
				{
					equipChosenCharIndex = charIndex;
					SelectCharacter(trainCharacterRenderers[equipChosenCharIndex], null, true, -7f);
					SetPunch(grayScaleSelect, false, false);
					SetupTrainerAbilities();
					UpdateTrainerState(true);
				}
			}
		}
		
		if (!handled)
		{
			for (int index = 0; index < 18; ++index)
			{
				if (trainPlayerAbilityMeshes[index].transform == objHit)
				{
					// Selecting an ability moves the frame over it and refreshes the buttons and
					// text without resetting the selection.
					AttachToRenderer(trainPlayerAbilityMeshes[index], equipAbilityFrame, -5f);
					SetPunch(equipAbilityFrame, false, false);
					selectedSkillIndex = index;
					UpdateTrainerState(false);
					handled = true;
					break;
				}
			}
		}
		
		if (!handled)
		{
			if (learnButton.transform == objHit)
			{
				if (learnButton.enabled)
				{
					Occupation character = GetSelectedCharacter();
					int[] abilityOrder = sess.AbilityOrder[character.OccupationId];
					int abilityId = abilityOrder[selectedSkillIndex];
					
					// Learning marks the ability learned. While fewer than three are equipped, it
					// is also equipped at once, unless it is passive.
					character.Learned[abilityId] = true;
					PlaySound(7);
					
					if (character.CountEquipped() < 3)
					{
						AbilityDef[] abilities = sess.ShopRows[character.OccupationId];
						AbilityDef ability = abilities[abilityId];
						if (!ability.IsPassive)
						{
							character.Equipped[abilityId] = true;
						}
					}
					
					UpdateTrainerState(false);
					// Refreshes the new marker, which shows while ability points remain.
					UpdateTrainNewMarker(equipChosenCharIndex);
					handled = true;
				}
			}
		}
		
		if (!handled && equipButton.transform == objHit)
		{
			if (equipButton.enabled)
			{
				Occupation character = GetSelectedCharacter();
				int[] abilityOrder = sess.AbilityOrder[character.OccupationId];
				int abilityId = abilityOrder[selectedSkillIndex];
				
				character.Equipped[abilityId] = true;
				PlaySound(4);
				UpdateTrainerState(false);
				handled = true;
			}
		}
		
		if (!handled && detachButton.transform == objHit)
		{
			if (detachButton.enabled)
			{
				Occupation character = GetSelectedCharacter();
				int[] abilityOrder = sess.AbilityOrder[character.OccupationId];
				int abilityId = abilityOrder[selectedSkillIndex];
				
				character.Equipped[abilityId] = false;
				PlaySound(4);
				UpdateTrainerState(false);
				handled = true;
			}
		}
		
		if (!handled)
		{
			if (trainHintRenderer.transform == objHit)
			{
				ShowHouseHint(GameData.HouseType.Train);
			}
		}
	}
	
	void UpdateTrainNewMarker (int teamIndex)
	{
		// The marker shows only for a filled slot whose character has points to spend.
		trainNewMarkers[teamIndex].enabled = false;
		
		int memberId = sess.Team[teamIndex];
		if (memberId != -1)
		{
			Occupation character = sess.Players[memberId];
			int points = character.GetAbilityPoints();
			if (points > 0)
			{
				trainNewMarkers[teamIndex].enabled = true;
			}
		}
	}
	
	void ChangeProperty (Transform desItem)
	{
		// loadingUiIndex resets every time the load/save screen opens.
		if (desItem == uiLoadSave)
		{
			loadingUiIndex = 0;
		}
		
		// Every root is moved: the destination to its shown offset, the others to their hidden
		// ones. The last argument names the house whose pending first-visit hint to show; -1 means
		// none.
		SetPropertyFader(desItem, townMenu, progressDelta, (GameData.HouseType)(-1));
		SetPropertyFader(desItem, eqRoot, eqDelta, GameData.HouseType.Equip);
		SetPropertyFader(desItem, uiLoadSave, loadSaveDelta, (GameData.HouseType)(-1));
		SetPropertyFader(desItem, uiMap, mapDelta, GameData.HouseType.Map);
		SetPropertyFader(desItem, uiRecruit, recruitDelta, GameData.HouseType.Recruit);
		SetPropertyFader(desItem, uiShop, shopDelta, GameData.HouseType.Shop);
		SetPropertyFader(desItem, teamRoot, teamDelta, GameData.HouseType.Team);
		SetPropertyFader(desItem, uiTrain, trainDelta, GameData.HouseType.Train);
		
		// Stops running tweens before the new screen starts its own.
		GameUtil.ResetTweens();
		
		if (desItem == townMenu)
		{
			PlayMusic(0);
		}
		else if (desItem == uiLoadSave)
		{
			StopMusic(0);
		}
		
		// The old screen's selection and preview model are cleared before the new screen is set
		// up.
		ResetTouchVariables();
		DestroyPreviewCharacter();
		SetOption(goAnimateRenderer, false);
		
		if (desItem == townMenu)
		{
			UpdateVolumeButtons();
			
			tnNewLevel.enabled = false;
			
			// The new-level marker lights if any team member has unspent ability points.
			for (int index = 0; index < 4; ++index)
			{
				int memberId = sess.Team[index];
				if (memberId != -1)
				{
					Occupation character = sess.Players[memberId];
					int points = character.GetAbilityPoints();
					if (points > 0)
					{
						tnNewLevel.enabled = true;
						break;
					}
				}
			}
			
			UpdateNewCharacterMarker();
		}
		else if (desItem == eqRoot)
		{
			for (int index = 0; index < 4; ++index)
			{
				// The four comparison arrows and the shared texts move onto this screen's anchors.
				// The shop does the same with its own anchors, so each object shows on one screen
				// at a time.
				SetToNewParent(eqIncreaseButtons[index], arrowUp[index]);
				SetToNewParent(eqDecreaseButtons[index], arrowDown[index]);
			}
			
			SetTextToNewParent(eqItemCoinVitalsFront, coinText);
			SetTextToNewParent(eqItemStatHP, hpText);
			SetTextToNewParent(eqItemStatAP, apText);
			SetTextToNewParent(eqItemStatDP, dpText);
			SetTextToNewParent(eqItemLevelVitalsFront, levelText);
			SetTextToNewParent(eqItemNameVitalsFront, nameText);
			SetTextToNewParent(eqItemClassVitalsFront, classText);
			SetTextToNewParent(eqItemName, itemNameText);
			SetTextToNewParent(eqItemDesc, itemDescText);
			SetTextToNewParent(eqItemStatPositions[0], statTexts[0]);
			SetTextToNewParent(eqItemStatPositions[1], statTexts[1]);
			
			// The icons start hidden, and UpdateStateText shows the one that fits the selected
			// item. ATK and DEF share the second anchor.
			SetIconToNewParent(eqItemStatIconPositions[0], coinIcon, false);
			SetIconToNewParent(eqItemStatIconPositions[1], atkIcon, false);
			SetIconToNewParent(eqItemStatIconPositions[1], defIcon, false);
			
			SetupTeamMemberTextures(eqCharacterRenderers);
			SelectCharacter(eqCharacterRenderers[equipChosenCharIndex], eqItemVitalsFrontRoot, true, -7f);
			UpdateEquipmentTextures(eqEquipmentSlots);
			UpdateCharacterColors(eqCharacterRenderers, true);
			ResetTouchVariables();
			UpdateInventoryTextures(eqItems);
			UpdateInactiveFrames(eqFrames);
		}
		else if (desItem == uiLoadSave)
		{
			SetupLoadColumns();
			UpdateDeleteButtons();
		}
		else if (desItem == uiMap)
		{
			// Lock textures and colliders are rebuilt, then the earlier pin choice is shown again
			// if there was one.
			UpdateMapLockTextures();
			LoadMapLock(true);
			LoadMapLock(false);
			SetupMapSelection(false);
		}
		else if (desItem == uiRecruit)
		{
			SetTextToNewParent(recruitCoin, coinText);
			SetTextToNewParent(recruitCharStatHP, hpText);
			SetTextToNewParent(recruitCharStatAP, apText);
			SetTextToNewParent(recruitCharStatDP, dpText);
			SetTextToNewParent(recruitCost, hireFeeText);
			SetTextToNewParent(recruitCharLevel, levelText);
			SetTextToNewParent(recruitCharName, nameText);
			SetTextToNewParent(recruitCharClass, classText);
			SetTextToNewParent(recruitCharSubclass, bioNameText);
			SetTextToNewParent(recruitCharBio, bioText);
			
			UpdateRecruitList();
			// The recruit list is rebuilt and its first entry chosen on every visit.
			recruitChosenListIndex = 0;
			SelectCharacter(null, recruitCharBase, true, -7f);
			RecruitListArrowUpdate();
			UpdateEquipmentTextures(recruitEquipmentRenderers);
			sess.RecruitsSeen = sess.CountRecruitable();
		}
		else if (desItem == uiShop)
		{
			for (int index = 0; index < 4; ++index)
			{
				SetToNewParent(shopIncreaseButtons[index], arrowUp[index]);
				SetToNewParent(shopDecreaseButtons[index], arrowDown[index]);
			}
			
			SetTextToNewParent(shopCoin, coinText);
			SetTextToNewParent(shopItemName, itemNameText);
			SetTextToNewParent(shopItemDesc, itemDescText);
			SetTextToNewParent(shopItemStatPositions[0], statTexts[0]);
			SetTextToNewParent(shopItemStatPositions[1], statTexts[1]);
			
			SetIconToNewParent(shopItemStatTypeIconPositions[0], coinIcon, false);
			SetIconToNewParent(shopItemStatTypeIconPositions[1], atkIcon, false);
			SetIconToNewParent(shopItemStatTypeIconPositions[1], defIcon, false);
			
			SetupTeamMemberTextures(shopCharacterRenderers);
			UpdateCharacterColors(shopCharacterRenderers, true);
			ResetTouchVariables();
			UpdateInventoryTextures(shopItems);
			UpdateShopStockTextures(shopBuyItems);
		}
		else if (desItem == teamRoot)
		{
			SetTextToNewParent(teamCharStatHP, hpText);
			SetTextToNewParent(teamCharStatAP, apText);
			SetTextToNewParent(teamCharStatDP, dpText);
			SetTextToNewParent(teamCharLevel, levelText);
			SetTextToNewParent(teamCharName, nameText);
			SetTextToNewParent(teamCharClass, classText);
			
			UpdateReserveList();
			// The team screen always opens with the team, not the reserve, selected.
			reserveChosenIndex = 0;
			teamReserveSelected = false;
			SetupReserveMemberTextures();
			
			teamOutIndicator.enabled = false;
			teamInIndicator.enabled = false;
			ShowTeamMoveIndicator(false);
			
			SetupTeamMemberTextures(teamCharacterRenderers);
			SelectCharacter(teamCharacterRenderers[equipChosenCharIndex], teamCharBase, true, -7f);
			UpdateEquipmentTextures(teamEquipmentRenderers);
		}
		else if (desItem == uiTrain)
		{
			// The trainer needs a filled slot, so an empty selection moves to the first team
			// member.
			SelectFirstTeamMember(false);
			
			SetTextToNewParent(trainLevel, levelText);
			
			SetupTeamMemberTextures(trainCharacterRenderers);
			SelectCharacter(trainCharacterRenderers[equipChosenCharIndex], null, true, -7f);
			
			for (int index = 0; index < 4; ++index)
			{
				UpdateTrainNewMarker(index);
			}
			
			SetupTrainerAbilities();
			UpdateTrainerState(true);
		}
		
		// The coin text follows the current money after every screen change.
		UpdateCoinText();
	}
	
	void UpdateNewCharacterMarker ()
	{
		int recruitable = sess.CountRecruitable();
		// The marker lights while more characters are recruitable than the count last recorded as
		// seen.
		tnNewCharacter.enabled = recruitable > sess.RecruitsSeen;
	}
	
	void UpdateCoinText ()
	{
		coinText.text = GameUtil.Num2Text(sess.Money);
	}
	
	bool CanMoveTeamMember (bool toTeam)
	{
		// Counts filled slots. With team [3, -1, 7, -1] the count is 2, so a member may leave (2 >
		// 1) and one may join (2 != 4).
		int memberCount = 0;
		int teamSize = sess.Team.Length;
		
		for (int index = 0; index < teamSize; ++index)
		{
			if (sess.Team[index] != -1)
			{
				memberCount++;
			}
		}
		
		if (toTeam)
		{
			return memberCount != teamSize;
		}
		
		return memberCount > 1;
	}
	
	void ShowTeamMoveIndicator (bool fromReserve)
	{
		// Shows the in arrow on the chosen reserve member or the out arrow on the chosen team
		// member, and only when that move is allowed.
		Occupation character = GetSelectedCharacter();
		
		if (character != null)
		{
			if (CanMoveTeamMember(fromReserve))
			{
				if (fromReserve)
				{
					AttachToRenderer(teamReserveCharacterRenderers[reserveChosenIndex], teamInIndicator.transform, 0.5f);
				}
				else
				{
					AttachToRenderer(teamCharacterRenderers[equipChosenCharIndex], teamOutIndicator.transform, 0.5f);
				}
			}
		}
	}
	
	void SetupLoadColumns ()
	{
		for (int index = 0; index < 4; ++index)
		{
			if (GameData.HasSave(index))
			{
				lNameTexts[index].text = GameUtil.GetTripleLang(otherTexts["LastSaved"]);
				lSaveNewTexts[index].text = GameUtil.GetTripleLang(GameData.GetSaveName(index));
				
				// Play time is in whole seconds. 3725 becomes a TimeSpan of 1 hour, 2 minutes and
				// 5 seconds, which the PlayTime string formats.
				int playSeconds = (int)GameData.GetPlayTime(index);
				TimeSpan playTime = new TimeSpan(0, 0, playSeconds);
				
				lTimeTexts[index].text = GameUtil.GetTripleLang(string.Format(otherTexts["PlayTime"], playTime));
			}
			else
			{
				// An empty slot shows only the new-game label.
				lNameTexts[index].text = string.Empty;
				lSaveNewTexts[index].text = GameUtil.GetTripleLang(otherTexts["NewGame"]);
				lTimeTexts[index].text = string.Empty;
			}
		}
	}
	
	void UpdateDeleteButtons ()
	{
		for (int index = 0; index < 4; ++index)
		{
			lDeleteMeshes[index].enabled = GameData.HasSave(index);
		}
	}
	
	#region map
	void UpdateMapLockTextures ()
	{
		// Uses cell 0 of mapLockGrid for unlocked pins and cell 1 for locked ones, across all 35
		// stages and 3 arenas.
		int index = 0;
		
		for (; index < 35; ++index)
		{
			Material obj = maps[index].material;
			UvGrid coord = mapLockGrid;
			
			int offsetIndex;
			if (IsMapStageUnlocked(index))
			{
				offsetIndex = 0;
			}
			else
			{
				offsetIndex = 1;
			}
			
			obj.mainTextureOffset = coord.GetCoord(offsetIndex);
		}
		
		for (index = 0; index < 3; ++index)
		{
			Material obj = goldenPins[index].material;
			UvGrid coord = mapLockGrid;
			
			int offsetIndex;
			if (IsArenaUnlocked(index))
			{
				offsetIndex = 0;
			}
			else
			{
				offsetIndex = 1;
			}
			
			obj.mainTextureOffset = coord.GetCoord(offsetIndex);
		}
	}
	
	bool IsArenaUnlocked (int index)
	{
		// An arena opens once the stage named by its UnlockStage has been passed.
		ActionState arena = sess.ArenaStates[index];
		return sess.Passed[arena.UnlockStage];
	}
	
	bool IsMapStageUnlocked (int index)
	{
		// An UnlockStage of -1 marks a stage that is open from the start.
		BattleSlot stage = sess.Stages[index];
		return stage.UnlockStage == -1 || sess.Passed[stage.UnlockStage];
	}
	
	void LoadMapLock (bool disableOnly = false)
	{
		// Turns off every pin and arrow collider first; with disableOnly that is the whole effect,
		// which SlideMap uses during a slide. Otherwise it turns back on the current page's stage
		// range, arena pin and arrows, so pins on other pages cannot be tapped.
		int index = 0;
		
		for (; index < 35; ++index)
		{
			maps[index].collider.enabled = false;
		}
		
		for (index = 0; index < 3; ++index)
		{
			if (goldenPins[index] != null)
			{
				goldenPins[index].collider.enabled = false;
			}
		}
		
		for (index = 0; index < 3; ++index)
		{
			if (frontMaps[index] != null)
			{
				frontMaps[index].collider.enabled = false;
			}
			
			if (backMaps[index] != null)
			{
				backMaps[index].collider.enabled = false;
			}
		}
		
		if (disableOnly)
		{
			return;
		}
		
		int begin = randHints[mapCurrPageView];
		int end = randHintsEnd[mapCurrPageView];
		
		for (index = begin; index <= end; ++index)
		{
			maps[index].collider.enabled = true;
		}
		
		index = mapCurrPageView;
		
		if (goldenPins[index] != null)
		{
			goldenPins[index].collider.enabled = true;
		}
		
		if (frontMaps[index] != null)
		{
			frontMaps[index].collider.enabled = true;
		}
		
		if (backMaps[index] != null)
		{
			backMaps[index].collider.enabled = true;
		}
	}
	
	private IEnumerator SlideMap (int direction)
	{
		// Colliders stay off and input stays blocked for the 0.5 second slide. Direction 1 moves
		// the root 14 units left to show the next page. The page index changes only after the
		// slide ends.
		sceneIsTransitioning++;
		LoadMapLock(true);
		
		float duration = 0.5f;
		iTween.MoveBy(uiMapRoot.gameObject, iTween.Hash(new object[]{"x", -direction * 14f, "time", duration, "easetype", iTween.EaseType.easeInOutCubic}));
		
		yield return new WaitForSeconds(duration);
		
		mapCurrPageView += direction;
		LoadMapLock(false);
		sceneIsTransitioning--;
	}
	
	void SetupMapSelection (bool clear = false)
	{
		// Clearing, or having no pin chosen, hides the frame, the go button and the texts, and
		// forgets the pin.
		if (clear || mapSelectedPinIndex == -1)
		{
			mapSelectedPinIndex = -1;
			mapSelectedFrame.renderer.enabled = false;
			visitedMapGoRenderer.enabled = false;
			SetOption(goAnimateRenderer, false);
			mapFrontNameText.renderer.enabled = false;
			mapFrontDescText.renderer.enabled = false;
			return;
		}
		
		visitedMapGoRenderer.enabled = true;
		SetOption(goAnimateRenderer, true);
		
		if (mapSelectedIsArena)
		{
			AttachToRenderer(goldenPins[mapSelectedPinIndex], mapSelectedFrame, -15f);
			
			ActionState arena = sess.ArenaStates[mapSelectedPinIndex];
			mapFrontNameText.text = GameUtil.GetTripleLang(arena.Name);
			// The arena description gets the best kill count from the session appended, then is
			// wrapped to 44 characters.
			mapFrontDescText.text = GameUtil.FitBox(arena.Description + "\nBest kills:  " + sess.ArenaBestKills[mapSelectedPinIndex], 44);
		}
		else
		{
			AttachToRenderer(maps[mapSelectedPinIndex], mapSelectedFrame, -15f);
			
			BattleSlot stage = sess.Stages[mapSelectedPinIndex];
			mapFrontNameText.text = GameUtil.GetTripleLang(stage.Name);
			mapFrontDescText.text = GameUtil.FitBox(stage.Description, 44);
		}
		
		mapFrontNameText.renderer.enabled = true;
		mapFrontDescText.renderer.enabled = true;
	}
	#endregion
	
	void ShowHouseHint (GameData.HouseType houseType)
	{
		// The row index is the house type plus one, and column 1 holds the text. The hint shows in
		// front of the screen.
		string text = hints[(int)houseType + 1][1];
		ShowHint(true, text, true);
	}
	
	void UpdateRecruitList ()
	{
		// Fills recruitList, and updates the count and the has-more-later flag by reference.
		sess.GetRecruitList(recruitList, ref recruitNumRecruitList, ref recruitHasMoreLater);
	}
	
	void UpdateReserveList ()
	{
		// Clears the list to -1, then packs recruited ids that are not on the team from index 0.
		// Recruited [5, -1, 9, 2] with 9 on the team gives [5, 2, -1, ...] and a count of 2.
		GameUtil.Fill<int>(reserveList, -1);
		reserveCount = 0;
		
		for (int index = 0; index < 12; ++index)
		{
			int characterId = sess.Recruited[index];
			
			if (characterId == -1)
			{
				continue;
			}
			
			if (Array.IndexOf<int>(sess.Team, characterId) != -1)
			{
				continue;
			}
			
			reserveList[reserveCount++] = characterId;
		}
	}
	
	void UpdateCharacterInfoText ()
	{
		Occupation character = GetSelectedCharacter();
		
		// Writes level, name, class and bio into the shared text objects currently parented to
		// this screen.
		if (character != null)
		{
			recruitCostRenderer.enabled = true;
			hireFeeText.text = GameUtil.Num2Text(character.HireFee);
			levelText.text = GameUtil.GetTripleLang("Level: " + character.Level);
			nameText.text = GameUtil.GetTripleLang(character.CharacterName);
			classText.text = GameUtil.GetTripleLang(character.OccupationTitle);
			bioNameText.text = GameUtil.GetTripleLang(character.CharacterName);
			bioText.text = GameUtil.FitBox(character.Biography, 30);
		}
		else
		{
			recruitCostRenderer.enabled = false;
			hireFeeText.text = string.Empty;
			levelText.text = string.Empty;
			nameText.text = string.Empty;
			classText.text = string.Empty;
			bioNameText.text = string.Empty;
			
			// With nobody to show, the bio says whether more recruits become available later or
			// none remain.
			bool hasMoreLater = false;
			sess.CountRecruitable(ref hasMoreLater);
			
			if (hasMoreLater)
			{
				bioText.text = GameUtil.FitBox(otherTexts["Recruit_HasMoreLater"], 30);
			}
			else
			{
				bioText.text = GameUtil.FitBox(otherTexts["Recruit_NoMore"], 30);
			}
		}
	}
	
	void RecruitListArrowUpdate ()
	{
		// The arrows show only with two or more recruits. The hire button shows only when a
		// recruit is shown and money covers the fee.
		bool canScroll = recruitNumRecruitList > 1;
		recruitLeftArrow.enabled = canScroll;
		recruitRightArrow.enabled = canScroll;
		
		Occupation character = GetSelectedCharacter();
		
		if (character != null && sess.Money >= character.HireFee)
		{
			recruitHireButton.enabled = true;
		}
		else
		{
			recruitHireButton.enabled = false;
		}
	}
	
	#region parenting
	void SetTextToNewParent (Transform parent, TextMesh text)
	{
		// Shows the text and snaps it to the anchor's origin.
		Asserter.Assert(parent != null, null);
		text.renderer.enabled = true;
		text.transform.parent = parent;
		text.transform.localPosition = Vector3.zero;
	}
	
	void SetIconToNewParent (Transform parent, Transform icon, bool visible)
	{
		Asserter.Assert(parent != null, null);
		icon.renderer.enabled = visible;
		SetToNewParent(parent, icon);
	}
	
	/// <summary>
	/// Parenting keeps the world position, so the local position is zeroed afterwards to sit
	/// exactly on the anchor.
	/// </summary>
	void SetToNewParent (Transform parent, Transform child)
	{
		Asserter.Assert(parent != null, null);
		child.parent = parent;
		child.localPosition = Vector3.zero;
	}
	#endregion
	
	void MakeEquipmentRenderers (Transform parent, SkinnedMeshRenderer[] itemSet, string prefix, string postfix, bool addCollider = true)
	{
		// Names follow prefix + part + postfix, for example Re_weapon_mesh. The spelling
		// "acessory" must match the scene objects.
		itemSet[0] = parent.FindChild(string.Format("{0}weapon{1}", prefix, postfix)).renderer as SkinnedMeshRenderer;
		itemSet[1] = parent.FindChild(string.Format("{0}hat{1}", prefix, postfix)).renderer as SkinnedMeshRenderer;
		itemSet[2] = parent.FindChild(string.Format("{0}armor{1}", prefix, postfix)).renderer as SkinnedMeshRenderer;
		itemSet[3] = parent.FindChild(string.Format("{0}acessory1{1}", prefix, postfix)).renderer as SkinnedMeshRenderer;
		itemSet[4] = parent.FindChild(string.Format("{0}acessory2{1}", prefix, postfix)).renderer as SkinnedMeshRenderer;
		
		if (addCollider)
		{
			for (int index = 0; index < 5; ++index)
			{
				SetCollider(itemSet[index], false, 10);
			}
		}
	}
	
	int FindEquipmentSlotIndex (SkinnedMeshRenderer[] itemSet, Transform findItem)
	{
		// Linear search of the five slots; returns -1 when the tap hit none of them.
		for (int index = 0; index < 5; ++index)
		{
			if (itemSet[index].transform == findItem)
			{
				return index;
			}
		}
		return -1;
	}
	
	Occupation GetSelectedCharacter ()
	{
		// Where the id comes from depends on the screen: the recruit list on the recruit screen,
		// the reserve or the team on the team screen, the team slot elsewhere. Returns null for an
		// empty list or an id of -1.
		int characterId;
		
		if (currentPropertyObj == uiRecruit)
		{
			if (recruitNumRecruitList == 0)
			{
				return null;
			}
			characterId = recruitList[recruitChosenListIndex];
		}
		else if (currentPropertyObj == teamRoot)
		{
			if (teamReserveSelected)
			{
				if (reserveCount == 0)
				{
					return null;
				}
				characterId = reserveList[reserveChosenIndex];
			}
			else
			{
				characterId = sess.Team[equipChosenCharIndex];
			}
		}
		else
		{
			characterId = sess.Team[equipChosenCharIndex];
		}
		
		if (characterId == -1)
		{
			return null;
		}
		
		Occupation character = sess.Players[characterId];
		return character;
	}
	
	void UpdateEquipmentTextures (SkinnedMeshRenderer[] itemSet)
	{
		Occupation character = GetSelectedCharacter();
		int[] equipment;
		
		if (character != null)
		{
			equipment = character.Equipment;
		}
		else
		{
			// Without a character, the zeros in visitedPtr are drawn. SetSelectedItemRenderer
			// hides a slot for any id not above zero.
			equipment = visitedPtr;
		}
		
		for (int index = 0; index < 5; ++index)
		{
			SetSelectedItemRenderer(itemSet[index], equipment[index], true);
		}
	}
	
	#region item rules
	bool IsSlotForItem (int slotIndex, ItemData item)
	{
		// Slot 0 takes item type 0, slots 1 and 2 take their own type, and both accessory slots 3
		// and 4 take type 3.
		switch (slotIndex)
		{
		case 0:
			return item.ItemType == 0;
		case 1:
			return item.ItemType == 1;
		case 2:
			return item.ItemType == 2;
		case 3:
			return item.ItemType == 3;
		case 4:
			return item.ItemType == 3;
		default:
			return false;
		}
	}
	
	bool IsSlotForCategory (int slotIndex)
	{
		// Maps an equipment slot to the inventory category shown: slot 0 to category 1, slots 1
		// and 2 to category 2, slots 3 and 4 to category 3. Category 0 matches no slot.
		switch (slotIndex)
		{
		case 0:
			return selectedCategoryIndex == 1;
		case 1:
			return selectedCategoryIndex == 2;
		case 2:
			return selectedCategoryIndex == 2;
		case 3:
			return selectedCategoryIndex == 3;
		case 4:
			return selectedCategoryIndex == 3;
		default:
			return false;
		}
	}
	
	bool CanUseItem (int itemId)
	{
		// Looks up the item and checks it against the currently selected character.
		ItemData item = sess.Items[itemId];
		return CanUseItem(item);
	}
	
	bool CanUseItem (ItemData item)
	{
		Occupation character = GetSelectedCharacter();
		// With no selected character, nothing is usable.
		if (character == null)
		{
			return false;
		}
		return CanUseItem(item, character);
	}
	
	bool CanUseItem (ItemData item, Occupation character)
	{
		// Type 0 checks CanUseWeapon, and types 1 and 2 check CanUseArmor, at the item's
		// ClassIndex. Any other type is always usable.
		if (item.ItemType == 0)
		{
			return character.CanUseWeapon[item.ClassIndex];
		}
		
		if (item.ItemType == 1)
		{
			return character.CanUseArmor[item.ClassIndex];
		}
		
		return item.ItemType != 2 || character.CanUseArmor[item.ClassIndex];
	}
	#endregion
	
	void UpdateEquipArrows (bool show)
	{
		// Arrows show only for an inventory selection, on slots that accept the item, when the
		// selected character can use it. Otherwise all five hide.
		if (show && selectedItemIndex > 0 && hasDragOutItem)
		{
			ItemData item = sess.Items[selectedItemIndex];
			
			for (int index = 0; index < 5; ++index)
			{
				if (IsSlotForItem(index, item) && CanUseItem(item))
				{
					SetEquipArrow(index, true);
				}
				else
				{
					SetEquipArrow(index, false);
				}
			}
		}
		else
		{
			for (int index = 0; index < 5; ++index)
			{
				SetEquipArrow(index, false);
			}
		}
	}
	
	void UpdateCharacterColors (SkinnedMeshRenderer[] characterRenderers, bool allNormal)
	{
		ItemData item = null;
		if (selectedItemIndex > 0)
		{
			item = sess.Items[selectedItemIndex];
		}
		
		for (int index = 0; index < 4; ++index)
		{
			int memberId = sess.Team[index];
			Occupation character;
			
			if (memberId != -1)
			{
				character = sess.Players[memberId];
			}
			else
			{
				character = null;
			}
			
			Material mat = characterRenderers[index].material;
			
			bool normal;
			// allNormal, no selected item or an empty slot keep the default tint. Otherwise
			// members who cannot use the item are dimmed.
			if (allNormal || item == null || character == null)
			{
				normal = true;
			}
			else if (CanUseItem(item, character))
			{
				normal = true;
			}
			else
			{
				normal = false;
			}
			
			if (normal)
			{
				mat.color = DefaultColor;
			}
			else
			{
				mat.color = DimColor;
			}
		}
	}
	
	void SetEquipArrow (int slotIndex, bool show)
	{
		Transform arrow = eqEquipArrowButtons[slotIndex];
		SetRender(arrow, show);
	}
	
	void MakeChildRenderersDefault (Transform parent, SkinnedMeshRenderer[] itemSet, string prefix, string postfix, bool twoDigits = true, bool optional = false, int firstNumber = 1)
	{
		// Child names are prefix, number and postfix, with numbers starting at firstNumber.
		// Eq_item with twoDigits gives Eq_item01 to Eq_item15; M_GoldenPin without it gives
		// M_GoldenPin1 to 3. When optional, a missing child leaves a null entry and gets no
		// collider.
		int max = itemSet.Length;
		
		for (int index = 0; index < max; ++index)
		{
			string childName;
			
			if (twoDigits)
			{
				childName = string.Format("{0}{1:D2}{2}", prefix, index + firstNumber, postfix);
			}
			else
			{
				childName = string.Format("{0}{1}{2}", prefix, index + firstNumber, postfix);
			}
			
			Transform child = parent.FindChild(childName);
			
			if (optional && child == null)
			{
				itemSet[index] = null;
			}
			else
			{
				itemSet[index] = child.renderer as SkinnedMeshRenderer;
				SetCollider(itemSet[index], false, 10);
			}
		}
	}
	
	int FindRendererIndex (SkinnedMeshRenderer[] itemSet, Transform findItem)
	{
		// Linear search by transform; returns -1 when not found. A null entry throws, since its
		// transform is read.
		int max = itemSet.Length;
		for (int index = 0; index < max; ++index)
		{
			if (itemSet[index].transform == findItem)
			{
				return index;
			}
		}
		return -1;
	}
	
	#region item selection
	bool SelectInventoryItem (SkinnedMeshRenderer[] itemSet, Transform findItem, ref RaycastHit hit, bool showArrows, bool punchForward = true)
	{
		// Inventory cells are selected as drag-out items and may show the slot arrows.
		return SelectItem(true, itemSet, findItem, ref hit, showArrows, punchForward);
	}
	
	bool SelectEquipmentItem (SkinnedMeshRenderer[] itemSet, Transform findItem, ref RaycastHit hit, bool punchForward = true)
	{
		// Equipment slots and shop stock are selected with the inventory flag false and no arrows.
		return SelectItem(false, itemSet, findItem, ref hit, false, punchForward);
	}
	
	bool SelectShopItem (SkinnedMeshRenderer[] itemSet, Transform findItem, ref RaycastHit hit, bool punchForward = true)
	{
		return SelectItem(false, itemSet, findItem, ref hit, false, punchForward);
	}
	
	bool SelectItem (bool fromInventory, SkinnedMeshRenderer[] itemSet, Transform findItem, ref RaycastHit hit, bool showArrows, bool punchForward = true)
	{
		bool found = false;
		
		int index = FindRendererIndex(itemSet, findItem);
		if (index != -1)
		{
			found = true;
		}
		
		if (found)
		{
			// The order matters: hasDragOutItem and selectedItemFromIndex must be set before
			// GetSelectedItemId reads them.
			selectedItemFromIndex = index;
			hasDragOutItem = fromInventory;
			selectedItemIndex = GetSelectedItemId();
			draggingItemIndex = selectedItemIndex;
			selectedItemRenderer = itemSet[selectedItemFromIndex];
			
			// Keeps a visible inactive overlay so that dragging hides it together with the icon.
			if (hasDragOutItem && eqFrames[selectedItemFromIndex].enabled)
			{
				selectedItemInactiveRenderer = eqFrames[selectedItemFromIndex];
			}
			else
			{
				selectedItemInactiveRenderer = null;
			}
			
			// On the equipment screen the frame is small over equipment slots and full size over
			// inventory cells. The shop always uses full size.
			bool fullSize = true;
			
			if (currentPropertyObj == eqRoot)
			{
				fullSize = hasDragOutItem;
			}
			else if (currentPropertyObj == uiShop)
			{
				fullSize = true;
			}
			else
			{
				Asserter.Assert(false, null);
			}
			
			SetSelectedItemFrame(itemSet[selectedItemFromIndex], fullSize, false, punchForward);
			UpdateEquipArrows(showArrows);
			UpdateStateText(true);
			
			// Grab offset: with a centre of (2, 1) and a hit at (2.3, 0.8), selectDt is (-0.3,
			// 0.2), which is added to the pointer position while dragging.
			Vector2 center = GetRendererCenter(itemSet, selectedItemFromIndex);
			selectDt = new Vector2(center.x - hit.point.x, center.y - hit.point.y);
		}
		
		return found;
	}
	
	int GetSelectedItemId ()
	{
		// Inventory cells read the category's inventory, equipment slots the character's
		// equipment, and shop cells the category's stock. Returns -1 when nothing is selected or
		// no character is found.
		if (selectedItemFromIndex != -1)
		{
			if (hasDragOutItem)
			{
				int[] inventory = sess.GetInventory(selectedCategoryIndex);
				return inventory[selectedItemFromIndex];
			}
			
			if (currentPropertyObj == eqRoot)
			{
				Occupation character = GetSelectedCharacter();
				if (character != null)
				{
					int[] equipment = character.Equipment;
					return equipment[selectedItemFromIndex];
				}
				return -1;
			}
			
			if (currentPropertyObj == uiShop)
			{
				int[] stock = sess.ShopStock[selectedCategoryIndex];
				return stock[selectedItemFromIndex];
			}
			
			Asserter.Assert(false, null);
			return -1;
		}
		
		return -1;
	}
	#endregion
	
	#region item textures
	void UpdateShopStockTextures (SkinnedMeshRenderer[] itemSet)
	{
		// The current category's stock drives the nine shop cells.
		int[] stock = sess.ShopStock[selectedCategoryIndex];
		UpdateItemTextures(itemSet, stock);
	}
	
	void UpdateInventoryTextures (SkinnedMeshRenderer[] itemSet)
	{
		int[] inventory = sess.GetInventory(selectedCategoryIndex);
		UpdateItemTextures(itemSet, inventory);
	}
	
	void UpdateItemTextures (SkinnedMeshRenderer[] itemSet, int[] itemIds)
	{
		// itemIds needs at least as many entries as itemSet.
		int max = itemSet.Length;
		for (int index = 0; index < max; ++index)
		{
			SetSelectedItemRenderer(itemSet[index], itemIds[index], true);
		}
	}
	
	void UpdateInactiveFrames (Renderer[] frames)
	{
		int[] inventory = sess.GetInventory(selectedCategoryIndex);
		Occupation character = GetSelectedCharacter();
		
		for (int index = 0; index < 15; ++index)
		{
			bool inactive;
			
			// An overlay shows on a filled cell whose item the selected character cannot use.
			// Empty cells, or no character, show none.
			if (character != null && inventory[index] > 0)
			{
				inactive = !CanUseItem(inventory[index]);
			}
			else
			{
				inactive = false;
			}
			
			frames[index].enabled = inactive;
		}
	}
	#endregion
	
	void UpdateStateText (bool show)
	{
		// Shows the selected item's name, description and stat, then the cost and trade buttons
		// for the current screen, then comparison arrows for each team member. When show is false
		// or no item is selected, all of it hides.
		ItemData item = null;
		if (selectedItemIndex > 0)
		{
			item = sess.Items[selectedItemIndex];
		}
		
		if (show && item != null)
		{
			itemNameText.text = GameUtil.GetTripleLang(item.ItemName);
			itemDescText.text = GameUtil.FitBox(item.Description, 30);
			itemNameText.renderer.enabled = true;
			itemDescText.renderer.enabled = true;
			
			// Type 0 shows an attack stat, types 1 and 2 a defence stat, and other types no stat.
			if (item.ItemType == 0)
			{
				statTexts[1].text = ((int)item.StatValue).ToString();
				statTexts[1].renderer.enabled = true;
				atkIcon.renderer.enabled = true;
				defIcon.renderer.enabled = false;
			}
			else if (item.ItemType == 1 || item.ItemType == 2)
			{
				statTexts[1].text = ((int)item.StatValue).ToString();
				statTexts[1].renderer.enabled = true;
				atkIcon.renderer.enabled = false;
				defIcon.renderer.enabled = true;
			}
			else
			{
				statTexts[1].renderer.enabled = false;
				atkIcon.renderer.enabled = false;
				defIcon.renderer.enabled = false;
			}
			
			bool showCost = false;
			int cost = 0;
			
			if (currentPropertyObj == eqRoot)
			{
				// On the equipment screen the cost is the upgrade cost, shown only when an upgrade
				// exists and money covers it.
				showCost = CanUpgrade(item);
				cost = item.UpgradeCost;
				uiEqMaxiCoinLogoBackgroundRenderer.enabled = true;
				SetOption(uiEqUpgradeRenderer, true);
			}
			else if (currentPropertyObj == uiShop)
			{
				showCost = true;
				bool affordable = false;
				
				// In the shop, selling is always possible, at half price. Buying needs a free
				// inventory slot and enough money.
				if (hasDragOutItem)
				{
					affordable = true;
					cost = GetSellPrice(item);
				}
				else
				{
					if (FindEmptyInventorySlot() != -1 && sess.Money >= item.Price)
					{
						affordable = true;
					}
					cost = item.Price;
				}
				
				if (affordable)
				{
					shopCoinRenderer.enabled = true;
					
					if (hasDragOutItem)
					{
						SetOption(buyRenderer, false);
						SetOption(sellRenderer, true);
					}
					else
					{
						SetOption(buyRenderer, true);
						SetOption(sellRenderer, false);
					}
				}
				else
				{
					shopCoinRenderer.enabled = false;
					SetOption(buyRenderer, false);
					SetOption(sellRenderer, false);
				}
			}
			else
			{
				Asserter.Assert(false, null);
			}
			
			if (showCost)
			{
				statTexts[0].text = cost.ToString();
				statTexts[0].renderer.enabled = true;
				coinIcon.renderer.enabled = true;
			}
			else
			{
				statTexts[0].renderer.enabled = false;
				coinIcon.renderer.enabled = false;
				uiEqMaxiCoinLogoBackgroundRenderer.enabled = false;
				SetOption(uiEqUpgradeRenderer, false);
				shopCoinRenderer.enabled = false;
				SetOption(buyRenderer, false);
				SetOption(sellRenderer, false);
			}
		}
		else
		{
			itemNameText.renderer.enabled = false;
			itemDescText.renderer.enabled = false;
			statTexts[0].renderer.enabled = false;
			statTexts[1].renderer.enabled = false;
			defIcon.renderer.enabled = false;
			atkIcon.renderer.enabled = false;
			coinIcon.renderer.enabled = false;
			uiEqMaxiCoinLogoBackgroundRenderer.enabled = false;
			SetOption(uiEqUpgradeRenderer, false);
			shopCoinRenderer.enabled = false;
			SetOption(buyRenderer, false);
			SetOption(sellRenderer, false);
		}
		
		// One pass per team slot decides that member's up and down arrows.
		for (int index = 0; index < 4; ++index)
		{
			bool compare = false;
			int[] stats = null;
			Occupation member = null;
			
			int memberId = sess.Team[index];
			if (memberId != -1)
			{
				member = sess.Players[memberId];
				
				if (show && item != null)
				{
					if (CanUseItem(item, member))
					{
						if (item.ItemType == 0)
						{
							stats = member.AttackStats;
							compare = true;
						}
						else if (item.ItemType == 1 || item.ItemType == 2)
						{
							stats = member.DefenseStats;
							compare = true;
						}
					}
				}
			}
			
			bool better = false;
			bool worse = false;
			
			// The item is swapped into slot 0, 1 or 2, stats are recalculated, and index 1 of the
			// stat array is read. It is then swapped back and recalculated, so the member's
			// equipment ends up unchanged.
			if (compare)
			{
				int before = stats[1];
				int slotIndex;
				
				if (item.ItemType == 0)
				{
					slotIndex = 0;
				}
				else if (item.ItemType == 1)
				{
					slotIndex = 1;
				}
				else if (item.ItemType == 2)
				{
					slotIndex = 2;
				}
				else
				{
					slotIndex = -1;
					Asserter.Assert(false, null);
				}
				
				int itemId = item.ItemId;
				GameUtil.Swap<int>(ref member.Equipment[slotIndex], ref itemId);
				member.Recalculate();
				
				int after = stats[1];
				
				GameUtil.Swap<int>(ref member.Equipment[slotIndex], ref itemId);
				member.Recalculate();
				
				// An up arrow when the item raises the stat, a down arrow when it lowers it,
				// neither when they are equal.
				if (before > after)
				{
					worse = true;
				}
				else if (after > before)
				{
					better = true;
				}
			}
			
			SetRender(arrowUp[index], better);
			SetRender(arrowDown[index], worse);
		}
	}
	
	#region trainer
	void SetupTrainerAbilities ()
	{
		Occupation character = GetSelectedCharacter();
		
		if (character == null)
		{
			Asserter.Assert(false, "Now cannot select no player in trainer");
			return;
		}
		
		int[] abilityOrder = sess.AbilityOrder[character.OccupationId];
		
		// Icons load from Resources as Ability/icon/<title>_<id>, and only when the class differs
		// from the cached one.
		if (trainAbilitiesTexturePath != character.OccupationTitle)
		{
			trainAbilitiesTexturePath = character.OccupationTitle;
			
			for (int index = 0; index < 18; ++index)
			{
				int abilityId = abilityOrder[index];
				Material mat = trainPlayerAbilityMeshes[index].material;
				Texture tex = (Texture)Resources.Load("Ability/icon/" + trainAbilitiesTexturePath + "_" + abilityId);
				mat.mainTexture = tex;
			}
		}
		
		UpdateAbilityColors(character, abilityOrder);
	}
	
	void UpdateTrainerState (bool resetSelection = false)
	{
		// All three buttons start hidden with their colliders off. Only the one that applies is
		// turned back on.
		SetButtonActive(learnButton, false);
		SetButtonActive(equipButton, false);
		SetButtonActive(detachButton, false);
		
		Occupation character = GetSelectedCharacter();
		
		// A reset, or no skill chosen, clears the selection frame and texts. With no character the
		// counters are blanked and nothing else runs.
		if (character == null || (resetSelection || selectedSkillIndex == -1))
		{
			selectedSkillIndex = -1;
			equipAbilityFrame.renderer.enabled = false;
			abilityNameText.renderer.enabled = false;
			abilityDescText.renderer.enabled = false;
			
			if (character == null)
			{
				abilityPointText.text = string.Empty;
				equippedAbilityCountText.text = string.Empty;
				return;
			}
		}
		
		int points = character.GetAbilityPoints();
		abilityPointText.text = points.ToString();
		
		int equippedCount = character.CountEquipped();
		// Shown as equipped out of three, for example 2/3.
		equippedAbilityCountText.text = equippedCount + "/" + 3;
		
		AbilityDef[] abilities = sess.ShopRows[character.OccupationId];
		int[] abilityOrder = sess.AbilityOrder[character.OccupationId];
		
		if (!(resetSelection || selectedSkillIndex == -1))
		{
			int abilityId = abilityOrder[selectedSkillIndex];
			AbilityDef ability = abilities[abilityId];
			
			abilityNameText.text = GameUtil.GetTripleLang(ability.SourceKey);
			abilityDescText.text = GameUtil.FitBox(abilities[abilityId].AbilityLabel, 35);
			abilityNameText.renderer.enabled = true;
			abilityDescText.renderer.enabled = true;
			
			// Learned and equipped shows detach. Learned, not equipped, not passive and fewer than
			// three equipped shows equip. Not learned shows learn when points remain and a
			// prerequisite position is learned.
			if (character.Learned[abilityId])
			{
				if (character.Equipped[abilityId])
				{
					SetButtonActive(detachButton, true);
				}
				else if (equippedCount < 3 && !ability.IsPassive)
				{
					SetButtonActive(equipButton, true);
				}
			}
			else
			{
				int firstIndex = visitedPage[selectedSkillIndex];
				int secondIndex = visitedPageEnd[selectedSkillIndex];
				int firstId = abilityOrder[firstIndex];
				int secondId = abilityOrder[secondIndex];
				AbilityDef first = abilities[firstId];
				AbilityDef second = abilities[secondId];
				bool firstLearned = character.Learned[first.AbilityId];
				bool secondLearned = character.Learned[second.AbilityId];
				
				if (points > 0)
				{
					if (firstLearned || secondLearned)
					{
						SetButtonActive(learnButton, true);
					}
				}
			}
		}
		
		UpdateAbilityColors(character, abilityOrder);
	}
	
	void UpdateAbilityColors (Occupation character, int[] abilityOrder)
	{
		// Markers are hidden, then reassigned in grid order to each learned and equipped ability.
		for (int index = 0; index < 3; ++index)
		{
			equipedAbilityRenderer[index].enabled = false;
		}
		
		int equippedSlot = 0;
		
		for (int index = 0; index < 18; ++index)
		{
			if (character == null)
			{
				trainPlayerAbilityMeshes[index].material.color = DefaultColor;
			}
			else
			{
				int abilityId = abilityOrder[index];
				
				if (character.Learned[abilityId])
				{
					trainPlayerAbilityMeshes[index].material.color = DefaultColor;
					
					if (character.Equipped[abilityId])
					{
						AttachToRenderer(trainPlayerAbilityMeshes[index], equipedAbility[equippedSlot], -4.6f);
						equipedAbilityRenderer[equippedSlot].enabled = true;
						equippedSlot++;
					}
				}
				else
				{
					trainPlayerAbilityMeshes[index].material.color = DimColor;
				}
			}
		}
		
		// Each tube shows the right half of its texture (offset 0.5) when its mapped ability is
		// learned, otherwise the left half.
		if (abilityOrder != null)
		{
			for (int tube = 0; tube < 19; ++tube)
			{
				int orderIndex = tubeAbilityIndex[tube];
				int abilityId = abilityOrder[orderIndex];
				
				if (character.Learned[abilityId])
				{
					trainTubeMaterials[tube].mainTextureOffset = new Vector2(0.5f, 0f);
				}
				else
				{
					trainTubeMaterials[tube].mainTextureOffset = new Vector2(0f, 0f);
				}
			}
		}
		else
		{
			for (int tube = 0; tube < 19; ++tube)
			{
				trainTubeMaterials[tube].mainTextureOffset = new Vector2(0f, 0f);
			}
		}
	}
	#endregion
	
	#region trade
	void UpgradeSelectedItem ()
	{
		ItemData item = null;
		if (selectedItemIndex > 0)
		{
			item = sess.Items[selectedItemIndex];
		}
		
		if (item != null)
		{
			// CanUpgrade is checked again here before any money is taken.
			if (CanUpgrade(item))
			{
				Occupation character = GetSelectedCharacter();
				int[] items;
				
				// The upgrade replaces the item in place, in whichever inventory cell or equipment
				// slot it was selected from, and the selection follows the new id.
				if (hasDragOutItem)
				{
					items = sess.GetInventory(selectedCategoryIndex);
				}
				else
				{
					items = character.Equipment;
				}
				
				sess.Money -= item.UpgradeCost;
				items[selectedItemFromIndex] = item.UpgradeId;
				selectedItemIndex = item.UpgradeId;
				draggingItemIndex = selectedItemIndex;
				
				if (character != null)
				{
					character.Recalculate();
				}
				
				SelectCharacter(eqCharacterRenderers[equipChosenCharIndex], eqItemVitalsFrontRoot, true, -7f);
				UpdateEquipmentTextures(eqEquipmentSlots);
				UpdateInventoryTextures(eqItems);
				UpdateCoinText();
				UpdateEquipArrows(true);
				UpdateStateText(true);
			}
		}
	}
	
	int FindEmptyInventorySlot ()
	{
		// Searches the current category's inventory. UpdateStateText treats -1 as no room.
		int[] inventory = sess.GetInventory(selectedCategoryIndex);
		return GameData.FindEmptySlot(inventory);
	}
	
	void BuySelectedItem ()
	{
		ItemData item = null;
		if (selectedItemIndex > 0)
		{
			item = sess.Items[selectedItemIndex];
		}
		
		if (item != null)
		{
			int emptySlot = FindEmptyInventorySlot();
			int[] inventory = sess.GetInventory(selectedCategoryIndex);
			
			// Category 0 stock stays after a purchase. Other categories clear the bought stock
			// cell to -1.
			if (selectedCategoryIndex != 0)
			{
				sess.ShopStock[selectedCategoryIndex][selectedItemFromIndex] = -1;
			}
			
			sess.Money -= item.Price;
			// Uses the empty slot found above. UpdateStateText offered the buy option only when
			// such a slot existed.
			inventory[emptySlot] = item.ItemId;
			
			ResetTouchVariables();
			UpdateInventoryTextures(shopItems);
			UpdateShopStockTextures(shopBuyItems);
			UpdateCoinText();
		}
	}
	
	int GetSellPrice (ItemData item)
	{
		// Half the price, truncated: an item priced 25 sells for 12.
		return (int)(item.Price * 0.5f);
	}
	
	void SellSelectedItem ()
	{
		ItemData item = null;
		if (selectedItemIndex > 0)
		{
			item = sess.Items[selectedItemIndex];
		}
		
		if (item != null)
		{
			int[] inventory = sess.GetInventory(selectedCategoryIndex);
			sess.Money += GetSellPrice(item);
			// The sold cell is set to -1.
			inventory[selectedItemFromIndex] = -1;
			
			ResetTouchVariables();
			UpdateInventoryTextures(shopItems);
			UpdateCoinText();
		}
	}
	
	bool CanUpgrade ()
	{
		return selectedItemIndex > 0 && CanUpgrade(sess.Items[selectedItemIndex]);
	}
	
	bool CanUpgrade (ItemData item)
	{
		// An item is upgradable when an upgrade id exists and money is at least the cost; with a
		// cost of 50, money of 50 qualifies.
		return item.UpgradeId > 0 && !(sess.Money < item.UpgradeCost);
	}
	#endregion
	
	void ResetTouchVariables ()
	{
		// Clears selection and drag state, shows a hidden source cell again, and hides the frame,
		// the item texts and the slot arrows.
		selectedItemFromIndex = -1;
		selectedItemIndex = -1;
		DragHideSelf(false);
		selectedItemRenderer = null;
		selectedItemInactiveRenderer = null;
		draggingItemIndex = -1;
		SetSelectedItemFrame(null, true, false, true);
		UpdateStateText(false);
		UpdateEquipArrows(false);
	}
	
	void SetSelectedItemRenderer (Renderer target, int itemId, bool fullSize = true)
	{
		// An id above zero shows the icon: the atlas comes from TextureIndex and the cell from
		// IconIndex. Small size is two-thirds scale. A zero or negative id hides the renderer.
		if (itemId > 0)
		{
			target.enabled = true;
			
			ItemData item = sess.Items[itemId];
			int iconIndex = item.IconIndex;
			int textureIndex = item.TextureIndex;
			
			if (fullSize)
			{
				target.transform.localScale = new Vector3(1, 1, 1);
			}
			else
			{
				target.transform.localScale = new Vector3(0.66667f, 0.66667f, 0.66667f);
			}
			
			Material mat = target.material;
			mat.mainTexture = itemTexture[textureIndex];
			mat.mainTextureOffset = itemTypeTexture.GetCoord(iconIndex);
		}
		else
		{
			target.enabled = false;
		}
	}
	
	void DragHideSelf (bool hide)
	{
		// Shows or hides the source cell and its overlay together during a drag.
		if (selectedItemRenderer != null)
		{
			selectedItemRenderer.enabled = !hide;
		}
		
		if (selectedItemInactiveRenderer != null)
		{
			selectedItemInactiveRenderer.enabled = !hide;
		}
	}
	
	#region frames
	void SetSelectedItemFrame (SkinnedMeshRenderer target, bool fullSize = true, bool noPunch = false, bool punchForward = true)
	{
		SetFrameOnRenderer(selectedItemFrame, target, fullSize, noPunch, punchForward);
	}
	
	void SetCanDragToItem (SkinnedMeshRenderer target, bool fullSize = true, bool noPunch = false, bool punchForward = true)
	{
		SetFrameOnRenderer(dragToItemFrame, target, fullSize, noPunch, punchForward);
	}
	
	void SetFrameOnRenderer (Transform frame, SkinnedMeshRenderer target, bool fullSize = true, bool noPunch = false, bool punchForward = true)
	{
		// Parents the frame to the target at its bounds centre, z = -8, and punches it unless
		// noPunch is set. A null target just hides the frame.
		if (target != null)
		{
			frame.parent = target.transform;
			Vector3 center = target.bounds.center;
			frame.localPosition = new Vector3(center.x, center.y, -8f);
			frame.renderer.enabled = true;
			
			if (fullSize)
			{
				frame.localScale = new Vector3(1, 1, 1);
			}
			else
			{
				frame.localScale = new Vector3(0.66667f, 0.66667f, 0.66667f);
			}
			
			if (!noPunch)
			{
				SetPunch(frame, punchForward, true);
			}
		}
		else
		{
			frame.renderer.enabled = false;
		}
	}
	#endregion
	
	void MakeChildRenderersDefaultByCharacterPostfix (Transform sourceTeam, SkinnedMeshRenderer[] itemSet, string mark)
	{
		// Finds mark plus A, B, C and D, for example T_characterA, for the four team slots.
		for (int index = 0; index < 4; ++index)
		{
			itemSet[index] = sourceTeam.Find(string.Format("{0}{1}", mark, (char)('A' + index))).renderer as SkinnedMeshRenderer;
			
			SetCollider(itemSet[index], false, 10);
		}
	}
	
	bool FindCharacterRendererIndex (SkinnedMeshRenderer[] itemSet, Transform findItem, ref int chosenIndex, out bool changed)
	{
		// Returns whether the tap hit one of the renderers. chosenIndex is updated, and changed
		// set, only when a different index was hit; a miss or a repeat tap leaves the index alone.
		int targetIndex = chosenIndex;
		bool found = false;
		
		int max = itemSet.Length;
		for (int index = 0; index < max; ++index)
		{
			if (itemSet[index].transform == findItem)
			{
				targetIndex = index;
				found = true;
				break;
			}
		}
		
		if (targetIndex != chosenIndex)
		{
			changed = true;
			chosenIndex = targetIndex;
		}
		else
		{
			changed = false;
		}
		
		return found;
	}
	
	#region portraits
	void SetupReserveMemberTextures ()
	{
		// Reserve portraits, like team portraits, use each character's PortraitIndex cell, or cell
		// 15 for an empty entry.
		for (int index = 0; index < 12; ++index)
		{
			int characterId = reserveList[index];
			int portraitIndex;
			
			if (characterId != -1)
			{
				portraitIndex = sess.Players[characterId].PortraitIndex;
			}
			else
			{
				portraitIndex = 15;
			}
			
			Material mat = teamReserveCharacterRenderers[index].material;
			mat.mainTextureOffset = portraitGrid.GetCoord(portraitIndex);
		}
	}
	
	void SetupTeamMemberTextures (SkinnedMeshRenderer[] characterRenderers)
	{
		for (int index = 0; index < 4; ++index)
		{
			int characterId = sess.Team[index];
			int portraitIndex;
			
			if (characterId != -1)
			{
				portraitIndex = sess.Players[characterId].PortraitIndex;
			}
			else
			{
				portraitIndex = 15;
			}
			
			Material mat = characterRenderers[index].material;
			mat.mainTextureOffset = portraitGrid.GetCoord(portraitIndex);
		}
	}
	#endregion
	
	void AttachToRenderer (SkinnedMeshRenderer target, Transform obj, float z)
	{
		// Parents obj to the target at its bounds centre with the given z and shows it. A null
		// target leaves obj where it was.
		if (target != null)
		{
			obj.parent = target.transform;
			Vector3 center = target.bounds.center;
			obj.localPosition = new Vector3(center.x, center.y, z);
			obj.renderer.enabled = true;
		}
	}
	
	#region preview character
	void DestroyPreviewCharacter ()
	{
		// Destroying also clears the cached path, so the next SelectCharacter loads a fresh model.
		if (previewCharacter != null)
		{
			Destroy(previewCharacter.gameObject);
			previewCharacter = null;
			previewCharacterPath = null;
		}
	}
	
	void SelectCharacter (SkinnedMeshRenderer target, Transform previewParent, bool largeFrame = true, float z = -7f)
	{
		// The large frame is for team portraits and the small one for reserve portraits; only one
		// is visible at a time.
		if (largeFrame)
		{
			grayScaleSelect.renderer.enabled = true;
			grayscaleSmallSelect.renderer.enabled = false;
			AttachToRenderer(target, grayScaleSelect, z);
		}
		else
		{
			grayScaleSelect.renderer.enabled = false;
			grayscaleSmallSelect.renderer.enabled = true;
			AttachToRenderer(target, grayscaleSmallSelect, z);
		}
		
		UpdateCharacterStatText();
		UpdateCharacterInfoText();
		
		// With a preview anchor, the model is rebuilt only when the character's RootPath differs
		// from the one shown, so reselecting the same character keeps it.
		if (previewParent != null)
		{
			Occupation character = GetSelectedCharacter();
			
			if (character != null)
			{
				if (previewCharacterPath != character.RootPath)
				{
					DestroyPreviewCharacter();
				}
			}
			else
			{
				DestroyPreviewCharacter();
			}
			
			if (character != null && previewCharacter == null)
			{
				previewCharacterPath = character.RootPath;
				
				UnityEngine.Object prefab = Resources.Load(previewCharacterPath);
				GameObject preview = Instantiate(prefab) as GameObject;
				
				previewCharacter = preview.transform;
				SetToNewParent(previewParent, previewCharacter);
				// The loaded model is tilted, scaled by 1.2 and given an idle blink, and its HP
				// child is destroyed.
				previewCharacter.localRotation = BattleDirector.CameraTiltDown;
				previewCharacter.localScale = new Vector3(1.2f, 1.2f, 1.2f);
				
				preview.AddComponent<IdleBlinker>();
				
				Destroy(previewCharacter.FindChild("aligned/HP").gameObject);
				
				UpdatePreviewWeapon();
			}
		}
	}
	
	void UpdatePreviewWeapon ()
	{
		if (previewCharacter == null)
		{
			return;
		}
		
		Occupation character = GetSelectedCharacter();
		if (character == null)
		{
			return;
		}
		
		// Shows the weapon in slot 0 by setting the weapon mesh's atlas cell from its
		// WeaponSkinIndex.
		Transform weaponMesh = previewCharacter.Find("aligned/actual/weapon1Mesh");
		int weaponId = character.Equipment[0];
		ItemData weapon = sess.Items[weaponId];
		
		Material mat = weaponMesh.renderer.material;
		mat.mainTextureOffset = Player.WeaponGrid.GetCoord(weapon.WeaponSkinIndex);
	}
	#endregion
	
	void UpdateCharacterStatText ()
	{
		Occupation character = GetSelectedCharacter();
		
		if (character != null)
		{
			// Recalculates first. HP is shown divided by 10, so 1234 shows as 123.
			character.Recalculate();
			hpText.text = GameUtil.Num2Text(character.HpStats[1] / 10);
			apText.text = GameUtil.Num2Text(character.AttackStats[1]);
			dpText.text = GameUtil.Num2Text(character.DefenseStats[1]);
		}
		else
		{
			hpText.text = string.Empty;
			apText.text = string.Empty;
			dpText.text = string.Empty;
		}
	}
	
	void SetPropertyFader (Transform desItem, Transform root, Vector3[] delta, GameData.HouseType houseType)
	{
		if (desItem == root)
		{
			root.localPosition = delta[0];
			currentPropertyObj = root;
			
			// A house hint shows only on the first visit: the pending flag is cleared before the
			// hint appears.
			if (houseType != (GameData.HouseType)(-1) && sess.HouseHintPending[(int)houseType])
			{
				sess.HouseHintPending[(int)houseType] = false;
				ShowHouseHint(houseType);
			}
		}
		else
		{
			root.localPosition = delta[1];
		}
	}
	
	#region colliders and effects
	void SetColliderWithghostMask (SkinnedMeshRenderer target, bool useMesh = false, int layer = 10)
	{
		Asserter.Assert(target.bones[0].gameObject != null, null);
		
		// Adds either a mesh collider from the shared mesh, or a box collider fitted to the
		// renderer bounds relative to the transform position. It then sets the layer the raycasts
		// use, and adds no Puncher.
		if (useMesh)
		{
			MeshCollider meshCollider = target.gameObject.AddComponent<MeshCollider>();
			meshCollider.sharedMesh = target.sharedMesh;
		}
		else
		{
			BoxCollider boxCollider = target.gameObject.AddComponent<BoxCollider>();
			Vector3 pos = target.transform.position;
			boxCollider.center = target.bounds.center - pos;
			boxCollider.extents = target.bounds.extents;
		}
		
		target.gameObject.layer = layer;
	}
	
	void SetCollider (SkinnedMeshRenderer target, bool useMesh = false, int layer = 10)
	{
		// Same as above, but also adds a Puncher to the first bone so SetPunch can animate the
		// mesh.
		SetColliderWithghostMask(target, useMesh, layer);
		AddPuncher(target.bones[0].gameObject);
	}
	
	void AddPuncher (GameObject target)
	{
		target.AddComponent<Puncher>();
	}
	
	void SetButtonActive (SkinnedMeshRenderer target, bool active)
	{
		// Hides the button and disables its collider so it cannot be tapped.
		target.enabled = active;
		target.collider.enabled = active;
	}
	
	void SetPunch (SkinnedMeshRenderer target, bool forward = true, bool flag = false)
	{
		// A forward punch passes +0.5 as the direction and a backward one passes -0.5.
		float direction;
		if (forward)
		{
			direction = 0.5f;
		}
		else
		{
			direction = -0.5f;
		}
		
		Puncher.Punch(target, 0.5f, 0.5f, direction, 0.5f, flag);
	}
	
	void SetPunch (Transform target, bool forward = true, bool flag = false)
	{
		float direction;
		if (forward)
		{
			direction = 0.5f;
		}
		else
		{
			direction = -0.5f;
		}
		
		Puncher.Punch(target, 0.5f, 0.5f, direction, 0.5f, flag);
	}
	
	void SetOption (SkinnedMeshRenderer target, bool show)
	{
		// Hides or shows a mesh and pauses or restarts the tween on its first bone, so hidden
		// labels stop bobbing.
		target.enabled = show;
		
		if (show)
		{
			iTween.Restart(target.bones[0].gameObject);
		}
		else
		{
			iTween.Pause(target.bones[0].gameObject);
		}
	}
	
	void SetRender (Transform target, bool show)
	{
		// The same for a plain transform whose own tween moves it.
		target.renderer.enabled = show;
		
		if (show)
		{
			iTween.Restart(target.gameObject);
		}
		else
		{
			iTween.Pause(target.gameObject);
		}
	}
	#endregion
	
	#region coroutines
	private IEnumerator PunchThenCallback (SkinnedMeshRenderer target, Callback callback, object arg, bool toggleVisible = true)
	{
		// A tap during any transition is dropped, so a double tap cannot queue two screen changes.
		if (sceneIsTransitioning > 0)
		{
			yield break;
		}
		
		if (toggleVisible)
		{
			target.enabled = true;
		}
		
		// The button punches backward, and input stays blocked for 0.5 seconds before the callback
		// runs.
		SetPunch(target, false, false);
		sceneIsTransitioning++;
		
		yield return new WaitForSeconds(0.5f);
		
		if (callback != null)
		{
			callback(arg);
		}
		
		// With toggleVisible, the target shows only during the animation and is hidden after the
		// callback.
		if (toggleVisible)
		{
			target.enabled = false;
		}
		
		sceneIsTransitioning--;
	}
	
	private IEnumerator BlinkThenCallback (SkinnedMeshRenderer target, Callback callback, object arg, bool toggleVisible = true)
	{
		// Like PunchThenCallback, but it waits 0.3 seconds and does not punch, so the shown frame
		// acts as a blink.
		if (sceneIsTransitioning > 0)
		{
			yield break;
		}
		
		if (toggleVisible)
		{
			target.enabled = true;
		}
		
		sceneIsTransitioning++;
		
		yield return new WaitForSeconds(0.3f);
		
		if (callback != null)
		{
			callback(arg);
		}
		
		if (toggleVisible)
		{
			target.enabled = false;
		}
		
		sceneIsTransitioning--;
	}
	
	private IEnumerator FadeToTownMenu ()
	{
		// Fades to black over 1.5 seconds, switches to the town while the screen is black, fades
		// back, and keeps input blocked until half the fade-in has passed.
		sceneIsTransitioning++;
		float duration = 1.5f;
		
		fader.renderer.enabled = true;
		fader.renderer.material.color = new Color(0, 0, 0, 0);
		iTween.FadeTo(fader.gameObject, iTween.Hash(new object[] { "alpha", 1.0f, "time", duration, "easetype", iTween.EaseType.easeInCubic }));
		
		yield return new WaitForSeconds(duration);
		
		ChangeProperty(townMenu);
		iTween.FadeTo(fader.gameObject, iTween.Hash(new object[] { "alpha", 0.0f, "time", duration, "easetype", iTween.EaseType.easeInCubic }));
		StartCoroutine(PerformFade(duration));
		
		yield return new WaitForSeconds(duration / 2.0f);
		
		sceneIsTransitioning--;
	}
	#endregion
	
	#region session flow
	void OnSlotChosen (object arg)
	{
		// For an existing save, loads it and reloads the session. For an empty slot, starts a new
		// game, saves it and counts new games in PlayerPrefs. The very first new game goes
		// straight to the tutorial; later ones ask whether to skip it.
		if (GameData.HasSave(sess.LastSlot))
		{
			sess.Load();
			ReloadSession();
		}
		else
		{
			sess.NewGame();
			sess.Save();
			
			int newGameCount = PlayerPrefs.GetInt("NewGameCount", 0);
			PlayerPrefs.SetInt("NewGameCount", newGameCount + 1);
			
			if (newGameCount == 0)
			{
				StartTutorialLevel();
			}
			else
			{
				ShowSkipTutorialConfirmation(true);
			}
		}
	}
	
	void StartTutorialLevel ()
	{
		// Sets the value LoadingScript reads, then loads scene index 2. GoToBattle does the same
		// with a different value.
		LoadingScript.pendingLoadLevel = 3;
		Application.LoadLevel(2);
	}
	
	void SkipTutorial ()
	{
		FinishTutorial();
		ReloadSession();
	}
	
	void FinishTutorial ()
	{
		// Marks each non-empty entry among the 12 characters as permanent, ends the tutorial and
		// saves.
		for (int index = 0; index < 12; ++index)
		{
			Occupation character = sess.Players[index];
			if (character == null)
			{
				continue;
			}
			character.IsTemporary = false;
		}
		
		sess.IsTutorial = false;
		sess.Save();
		UpdateNewCharacterMarker();
	}
	
	void ReloadSession ()
	{
		// Selection and map state are restored with input blocked. The fade coroutine then takes
		// over the block.
		sceneIsTransitioning++;
		LoadSessState();
		UpdateByCurrSession();
		sceneIsTransitioning--;
		StartCoroutine(FadeToTownMenu());
	}
	
	void SelectFirstTeamMember (bool force)
	{
		// Moves to the first filled team slot when forced or when the current slot is empty. If
		// every slot is empty the index stays as it was.
		if (force || sess.Team[equipChosenCharIndex] == -1)
		{
			for (int index = 0; index < 4; ++index)
			{
				if (sess.Team[index] != -1)
				{
					equipChosenCharIndex = index;
					break;
				}
			}
		}
	}
	
	void LoadSessState ()
	{
		// Resets the selection to the first team member, category 0 and no item.
		SelectFirstTeamMember(true);
		selectedCategoryIndex = 0;
		selectedItemFromIndex = -1;
		selectedItemIndex = -1;
	}
	
	void GoToBattle (object arg)
	{
		SaveMapState();
		LoadingScript.pendingLoadLevel = 1;
		Application.LoadLevel(2);
	}
	
	void SaveMapState ()
	{
		// Stores the map page and pin choice in the session and saves, so they survive leaving for
		// battle or the load screen.
		sess.CurrentChapter = mapCurrPageView;
		sess.MapSelectedIsArena = mapSelectedIsArena;
		sess.MapSelectedIndex = mapSelectedPinIndex;
		sess.Save();
	}
	
	void OpenUrl (object arg)
	{
		// Takes an object to match the Callback signature; a non-string argument gives null.
		string url = arg as string;
		Application.OpenURL(url);
	}
	
	void ChangePropertyCallback (object arg)
	{
		Transform target = arg as Transform;
		
		// Leaving for the load/save screen saves the map state first.
		if (target == uiLoadSave)
		{
			SaveMapState();
		}
		
		ChangeProperty(target);
	}
	
	void PunchAndChangeProperty (SkinnedMeshRenderer target, Transform destination, bool toggleVisible = true)
	{
		StartCoroutine(PunchThenCallback(target, new Callback(ChangePropertyCallback), destination, toggleVisible));
	}
	
	void BlinkAndChangeProperty (SkinnedMeshRenderer target, Transform destination, bool toggleVisible = true)
	{
		StartCoroutine(BlinkThenCallback(target, new Callback(ChangePropertyCallback), destination, toggleVisible));
	}
	#endregion
	
	#region source audio
	void UpdateVolumeButtons ()
	{
		// Both toggles use the menuOptions atlas: cell 0 when on, cell 1 when off.
		Material mat = tnFX.material;
		
		if (sess.IsSoundOn)
		{
			mat.mainTextureOffset = menuOptions.GetCoord(0);
		}
		else
		{
			mat.mainTextureOffset = menuOptions.GetCoord(1);
		}
		
		mat = tnMasterVolume.material;
		
		if (sess.IsMusicOn)
		{
			mat.mainTextureOffset = menuOptions.GetCoord(0);
		}
		else
		{
			mat.mainTextureOffset = menuOptions.GetCoord(1);
		}
	}
	
	public void PlayMusic (int index)
	{
		// Does nothing while music is off, and does not restart a track that is already playing.
		if (!sess.IsMusicOn)
		{
			return;
		}
		
		if (!squeaky[index].isPlaying)
		{
			GameUtil.PlaySound(squeaky, index, false);
		}
	}
	
	public void StopMusic (int index)
	{
		GameUtil.StopSound(squeaky, index);
	}
	
	public void PlaySound (int index)
	{
		// Skipped entirely while sound is off.
		if (!sess.IsSoundOn)
		{
			return;
		}
		
		GameUtil.PlaySound(sfx, index, false);
	}
	#endregion
	
	private sealed partial class TutorialController
	{
		/// <summary>
		/// The UIScript this controller works on, the current step, and the parsed help text rows.
		/// </summary>
		private UIScript owner;
		private TutorialStep currentStep;
		private string[][] texts;
		
		public TutorialController (UIScript owner)
		{
			// Loads the town help text from Resources at dialog/tutor/TownHelp and parses it with
			// the same CSV parser as the hints.
			this.owner = owner;
			TextAsset helpText = Resources.Load("dialog/tutor/TownHelp") as TextAsset;
			texts = GameUtil.GetParseCSV(helpText.text, 1, true);
		}
		
		/// <summary>
		/// The steps in order, numbered 0 to 7.
		/// </summary>
		internal enum TutorialStep
		{
			Intro = 0,
			Greeting = 1,
			Movement = 2,
			Equipment = 3,
			Trade = 4,
			Combat = 5,
			Training = 6,
			Completion = 7,
		}
	}
	
	/// <summary>
	/// Signature used by PunchThenCallback and BlinkThenCallback. The object argument carries data
	/// such as the destination Transform.
	/// </summary>
	private delegate void Callback(object obj);
}
