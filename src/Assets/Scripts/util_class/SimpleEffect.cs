using UnityEngine;
using System.Collections;
using App.Effects;

/// <summary>
/// A prefab-based effect whose visuals live under a child named "actual". Launch shows it and moves
/// it by moveStyle, and it hides itself when its countdown ends, its followed transform is lost, or
/// its watched owner dies.
/// </summary>
public class SimpleEffect : MonoBehaviour, CanObfusMethod
{
    public const int	Face_SameAsOwner		=	0;
    public const int	Face_SameAsTarget	=	1;
    public const int	Face_ForceLeft		=	2;
    public const int	Face_ForceRight		=	3;
    public const int	Face_DoNothing		=	4;
    //
    public const int	FaceCont_AtLaunceOnly		=	0;
    public const int	FaceCont_AtAllUpdate		=	1;
    //
    public const int	Move_Stationary					=	0;
    public const int	Move_FollowOwnerTrans			=	1;
    public const int	Move_FollowTargetTrans			=	2;
    public const int	Move_MoveToTargetPos			=	3;
    public const int	Move_MoveToTargetPosThru		=	4;
    public const int	Move_MoveToTargetPosMatchAnim	=	5;
    public const int	Move_FullOverlay				=	6;
    //
    private const string AnimState_start 	= "start";
	private const string AnimState_loop		= "loop";
	private const string AnimState_end		= "end";
    //
    public bool		followOwnerNode;
	//
	private Vector3 	moveTowardVector;
    [HideInInspector]
	public bool			targetReached;
	private float		moveDuration;
	public float		moveSpeed = 20.0f;
	public int			durationOverride;
	//
	public bool autoSetScale = false;
	//
    public const int            MaxController = 15;
    //
    private	static	GameData calc = null;
    private static UnityEngine.Transform effectGroup = null;
    //
    protected CharBase			owner = null;
    protected CharBase			target = null;
    protected Transform			ownerTrans = null;
    private Transform			targetTrans = null;
    protected bool				useThisLaunchPosSet = false;
    private	Vector3				forcedLaunchPos;
    private	Vector3				launchPos;
    private	Vector3				targetPos;
    private	int					facingStyle = Face_SameAsOwner;
    private	int					facingContStyle = FaceCont_AtLaunceOnly;
    private	int					moveStyle = Move_Stationary;
    //
    private		Camera 				mainCam;
    private		Transform			mainCamTrans;
    //
    [HideInInspector]
	public	Transform				myTransform = null;
	[HideInInspector]
	public	Transform				myGeometery;
	private Vector3					trueScale;
    //
    protected	Animation				myAnimation;
    protected	string					defaultAnimName;
    protected   float					defaultAnimDuration;
    protected	bool					playThreeAnimation = false;
    protected	float					startAnimDuration = 0f;
    protected	float					loopAnimDuration = 0f;
    protected	float					endAnimDuration = 0f;
	//
	private	float					totalEffectDuration;
	private 	bool					keepAlive = false;
	private 	bool					forceFreeEffect = false;
    //
    protected	float					activeElapse = 0f;
	//
	private	bool						durationOver = false;
    //
    [HideInInspector]
	public	bool					watchForOwnerDie = false;
    private	int					controllerCount = 0;
    //
    private	CharBaseGotHitNotifier			charBaseGotHitResponder;
    /// <summary>
    /// Holds MaxController - 1 = 14 entries, so SetHitTargets needs dontHitListSize &lt;= 14 or
    /// Array.Copy throws.
    /// </summary>
    private	CharBase[]				charBaseDontHitList = new CharBase[MaxController - 1];
    private	Renderer[]				allControllerRenderers =
    			new Renderer[MaxController];
    //
    private bool						watchHitDetector = false;
    private int							watchDontHitDetectorListSize = 0;
    //
    private int							numIndiTransparency = 0;
    private Transform[]					indiTransparencyTransform = null;
    private int							indiTransparencyCount = 0;
    private Material[]					indiTransparencyMaterial = null;
    //
    public bool ForceOnGround = false;
    [HideInInspector]
    public bool done = true;
    //
    public virtual void Awake()
    {
        if (calc == null)
        {
			calc = GameData.GetInstance();
        }
        //
        if ( effectGroup == null )
        {
            effectGroup = GameObject.Find("Group Effects").transform;
			Asserter.Assert( effectGroup, null );
        }
        //
        mainCam 			= Camera.main;
        mainCamTrans		= mainCam.transform;
        //
        myTransform = transform;
        //
        myGeometery			= myTransform.Find("actual");
        trueScale			= myGeometery.localScale;
        //
        myAnimation = myGeometery.animation;
        if (myAnimation != null)
        {
            // The three-part sequence is used only when a "start" state exists; "loop" and "end"
            // are optional.
            playThreeAnimation =
                myAnimation[AnimState_start] != null ? true : false;
            if ( playThreeAnimation )
            {
                startAnimDuration =
                    myAnimation[AnimState_start].length;
                //
                if ( myAnimation[AnimState_loop] != null )
                {
                    myAnimation[AnimState_loop].wrapMode =
                        WrapMode.Loop;
                    loopAnimDuration =
                        myAnimation[AnimState_loop].length;
                }
                //
                if ( myAnimation[AnimState_end] != null )
                {
                    endAnimDuration =
                        myAnimation[AnimState_end].length;
                }
				//
				if (durationOverride != 0)
				{
					// Example: override 2 with start 0.5 and end 0.3 gives a loop of 1.2. Unlike
					// SetDuration, this result is not clamped at zero.
					loopAnimDuration =
						durationOverride - 
							startAnimDuration - 
								endAnimDuration;
				}
            }
            else
            {
				// Without a "start" state, the component's default clip must be set.
				defaultAnimName = myAnimation.clip.name;
				if (durationOverride != 0)
				{
					defaultAnimDuration = durationOverride;
				}
				else
				{
	                defaultAnimDuration =
	                    myAnimation[defaultAnimName].length;
				}
            }
        }
        //
		done = true;
		//
		numIndiTransparency = 0;
		// numIndiTransparency is reset before being passed by ref. LateUpdate uses it as the count
		// of filled entries in allControllerRenderers.
		GameUtil.CollectRenderers( gameObject, allControllerRenderers, ref numIndiTransparency );
		//
		if ( ForceOnGround )
		{
			// This comes after CollectRenderers because SetRenderQueue works on the collected
			// renderers.
			GameUtil.SetLayer( gameObject, 11 );
			SetRenderQueue( 3002 );
		}
		//
		Hide();
        //
        myTransform.parent = effectGroup;
    }
    //
    public void SetScale(float s)
    {
        // Example: trueScale 2 and SetScale(1.5) give 3 every time, so repeated calls don't
        // compound.
        myGeometery.localScale = trueScale * s;
    }
    //
    public void SetParent(Transform parentTrans)
    {
        myTransform.parent = parentTrans;
    }
    //
    public void ApplyMaterialSwap( LocalizedText treatDef )
    {
		indiTransparencyCount = treatDef.NodeNames.Length;
		indiTransparencyTransform = new Transform[indiTransparencyCount];
		indiTransparencyMaterial = new Material[indiTransparencyCount];
		//
		for (int ic = 0; ic < indiTransparencyCount; ++ic)
		{
			// NodeNames and MaterialNodeNames are paired by index, and every named child must
			// exist under "actual".
			indiTransparencyTransform[ic] = myGeometery.FindChild( treatDef.NodeNames[ic] );
			//
			Transform	materiaed = myGeometery.FindChild( treatDef.MaterialNodeNames[ic] ); 
			Renderer	itrd = materiaed.renderer;
			// Reading Renderer.material gives this renderer its own material instance, so alpha
			// changes don't spread to other effects.
			indiTransparencyMaterial[ic] = itrd.material;
		}
    }
    public void Setup(CharBase owner_, Transform ownerTrans_ = null,
            CharBase target_ = null, Transform targetTrans_ = null, int moveStyle_ = 0)
    {
        owner = owner_;
        ownerTrans = ownerTrans_;
        target = target_;
        targetTrans = targetTrans_;
        moveStyle = moveStyle_;
    }
    //
    public void SetOwner(CharBase owner_)
    {
        owner = owner_;
    }
    //
    public void SetTarget(CharBase target_)
    {
        target = target_;
    }
    //
    public void SetOwnerTransform(Transform ownerTrans_)
    {
        ownerTrans = ownerTrans_;
    }
    //
    public void SetLaunchPosition( Vector3 p )
    {
        forcedLaunchPos = p;
        // This is never cleared, so the forced position is used for every later launch.
        useThisLaunchPosSet = true;
    }
    //
    public void SetTargetTransform(Transform targetTrans_)
    {
        targetTrans = targetTrans_;
    }
    //
    public void SetFaceMode(int i)
    {
        facingStyle = i;
    }
    public void SetFaceContMode(int i)
    {
        facingContStyle = i;
    }
    public void SetMoveMode(int i)
    {
        moveStyle = i;
    }
    //
	public void SetAnimationSpeed(float r)
	{
		if (playThreeAnimation)
		{
			myAnimation[AnimState_start].speed = r;
			if ( myAnimation[AnimState_loop] != null )
			{
				myAnimation[AnimState_loop].speed = r;
			}
			if ( myAnimation[AnimState_end] != null )
			{
				myAnimation[AnimState_end].speed = r;
			}
		}
		else
		{
			myAnimation[defaultAnimName].speed = r;
		}
    }
    //
    public void SetDuration( float duration )
    {
    	if ( playThreeAnimation )
    	{
			// Example: duration 1 with start 0.5 and end 0.8 gives loop 0, so GetDuration returns
			// 1.3, not 1.
			loopAnimDuration = Mathf.Max(0f, duration - startAnimDuration - endAnimDuration);
    	}
    	else
    	{
    		defaultAnimDuration	= duration;
    	}
    }
    public float GetDuration()
    {
    	if ( playThreeAnimation )
    	{
    		return startAnimDuration + loopAnimDuration + endAnimDuration;
    	}
    	return defaultAnimDuration;
    }
    public void SetLoopDuration( float duration )
    {
    	if ( playThreeAnimation )
    	{
			// This does nothing for single-clip effects.
			loopAnimDuration = duration;
    	}
    }
    public void SetHitTargets(
            CharBaseGotHitNotifier responder,
            CharBase[] dontHitList, int dontHitListSize)
    {
        charBaseGotHitResponder = responder;
        watchHitDetector = true;
        // Only the first dontHitListSize entries are copied, so later changes to the caller's
        // array don't affect this list.
        System.Array.Copy( dontHitList, charBaseDontHitList, dontHitListSize );
        watchDontHitDetectorListSize = dontHitListSize;
    }
    //
    protected void PlaceAtLaunch()
    {
        // Overlay mode takes priority, then a forced position. Otherwise ownerTrans must be
        // non-null.
        if (moveStyle == Move_FullOverlay)
        {
        	BattleDirector d = BattleDirector.GetInstance();
            launchPos = d.CameraPivot.position;
        }
        else if (useThisLaunchPosSet)
        {
            launchPos = forcedLaunchPos;
        }
        else
        {
            launchPos = ownerTrans.position;
        }
        myTransform.localPosition = launchPos;
        updateFacing();
    }
    //
    public virtual void Launch()
    {
    	// Bumping the generation makes playAnimEnd coroutines from earlier launches skip their end
    	// animation.
    	controllerCount += 1;
    	//
		if (autoSetScale)
		{
			// autoSetScale requires an owner.
			SetScale(owner.effectAutoScale * owner.charData.effectCoefficient);
		}
		//
		targetReached = false;
    	PlaceAtLaunch();
		//
        if (moveStyle == Move_MoveToTargetPos ||
				moveStyle == Move_MoveToTargetPosThru ||
					moveStyle == Move_MoveToTargetPosMatchAnim)
        {

            // Move-to-target modes count down only loop + end, and the countdown starts once
            // durationOver is set on arrival. Other modes start counting the full duration right
            // away.
            totalEffectDuration	= loopAnimDuration + endAnimDuration;
			durationOver	= false;
			//
            targetPos 			= targetTrans.position;
            if (moveStyle == Move_MoveToTargetPos)
            {
            	Vector3		distVec = targetPos - myTransform.position;
            	// Example: 10 units at speed 20 takes 0.5 s.
            	moveDuration		= distVec.magnitude / moveSpeed;
            	//
                turnFaceBeforeMove();
            }
            else if (moveStyle == Move_MoveToTargetPosThru)
            {
                // The direction is fixed at launch. The effect keeps going until it is off screen
                // (see LateUpdate).
                moveTowardVector = targetPos - myTransform.position;
                moveTowardVector.Normalize();
                turnFaceBeforeMove();
            }
            else if (moveStyle == Move_MoveToTargetPosMatchAnim)
            {
        		if ( playThreeAnimation )
        		{
					// Travel lasts as long as the opening clip, so arrival coincides with its end.
					moveDuration = startAnimDuration;
        		}
        		else
        		{
					moveDuration = defaultAnimDuration;
        		}
            }
        }
        else
        {
            totalEffectDuration	= GetDuration();
			durationOver	= true;
        }
        //
        activeElapse		= 0f;
        done				= false;
		//
		Show();
		//
        if (myAnimation != null)
        {
            myAnimation.Stop();
            if ( playThreeAnimation )
            {
                bool playResponse =
                    myAnimation.Play(AnimState_start);
                //
                if ( myAnimation[AnimState_loop] != null )
                {
                    AnimationState loopAnimState =
                        myAnimation.PlayQueued(AnimState_loop);
                }
                //
                if ( myAnimation[AnimState_end] != null )
                {
                    Coroutine endPlayCoroutine =
                        StartCoroutine(playAnimEnd(startAnimDuration + loopAnimDuration));
                }
            }
            else
            {
                bool playResponse =
                    myAnimation.Play(defaultAnimName);
            }
        }
		//
        SetRenderersAlpha(1f);
    }
    //
    public IEnumerator playAnimEnd(float waitFor)
    {
    	// If the effect was relaunched or hidden during the wait, the end animation is skipped.
    	int		me = controllerCount;
        yield return new WaitForSeconds(waitFor);
        if ((me == controllerCount) && enabled)
        {
        	OnBeforeEndAnimation();
        	//
        	myAnimation.CrossFade(AnimState_end, 0.15f);
        }
    }
    //
    protected virtual void OnBeforeEndAnimation()
    {
    }
    //
    private void updateFacing()
    {
        // A missing or dead owner or target leaves the current flip unchanged, as does
        // Face_DoNothing.
        bool faceLeft = false;
        bool faceRight = false;
        switch (facingStyle)
        {
        case Face_SameAsOwner:
            if (owner && owner.meAlive)
            {
                if (owner.IsFacingLeft())
                {
                    faceLeft = true;
                }
                else
                {
                    faceRight = true;
                }
            }
            break;
        case Face_SameAsTarget:
            if (target && target.meAlive)
            {
                if (target.IsFacingLeft())
                {
                    faceLeft = true;
                }
                else
                {
                    faceRight = true;
                }
            }
            break;
        case Face_ForceLeft:
            faceLeft = true;
            break;
        case Face_ForceRight:
            faceRight = true;
            break;
        case Face_DoNothing:
            break;
        }
        Vector3		currentScale;
        if (faceLeft)
        {
            currentScale = myTransform.localScale;
            // Flipping negates x only when the sign differs, so repeated calls are idempotent.
            if (currentScale.x > 0)
            {
                currentScale.x = -currentScale.x;
                myTransform.localScale = currentScale;
            }
        }
        else if (faceRight)
        {
            currentScale = myTransform.localScale;
            if (currentScale.x < 0)
            {
                currentScale.x = -currentScale.x;
                myTransform.localScale = currentScale;
            }
        }
    }
    //
    private void coreDone()
    {
		// done makes this run once per launch. forceFreeEffect is set by Dismiss.
		if ( !done )
		{
			done			= true;
			//
			if ( forceFreeEffect )
			{
				Destroy(gameObject);
			}
			//
			watchHitDetector = false;
			//
			GameUtil.Fill<CharBase>(charBaseDontHitList, null);
			watchDontHitDetectorListSize = 0;
		}
    }
    //
	public void SetRenderersAlpha(float delay = 1f)
	{
		GameUtil.SetAlpha( allControllerRenderers, delay );
	}
    //
    protected void SyncMaterialAlpha()
    {
        //
        if (indiTransparencyTransform != null)
        {
			Color			theMaterialColor;
			Material		indiTransparencyMat;
			//
			for (int ic = 0; ic < indiTransparencyCount; ++ic)
	        {
				indiTransparencyMat = indiTransparencyMaterial[ic]; 
        		theMaterialColor = indiTransparencyMat.color;
    			// The animation drives transparency by moving this node along x. Its local x is
    			// copied into the material alpha every frame.
    			theMaterialColor.a = indiTransparencyTransform[ic].localPosition.x;
				indiTransparencyMat.color = theMaterialColor;
	        }
        }
		//
    }
    //
    public virtual void LateUpdate()
    {
        SyncMaterialAlpha();
        activeElapse += Time.deltaTime;
        //
		bool				hadToDestroy = false;
        //
        float				currentRatio;
        //
        switch (moveStyle)
        {
        case Move_Stationary:
        	break;
        case Move_FollowOwnerTrans:
            if (ownerTrans != null)
            {
                myTransform.position = ownerTrans.position;
            }
            else
            {
				hadToDestroy	= true;
            }
            break;
        case Move_FollowTargetTrans:
            if (targetTrans != null)
            {
                myTransform.position = targetTrans.position;
            }
            else
            {
				hadToDestroy	= true;
            }
            break;
        case Move_MoveToTargetPos:
        case Move_MoveToTargetPosMatchAnim:
        	//
            currentRatio = activeElapse / moveDuration;
            myTransform.position = Vector3.Lerp(launchPos, targetPos,
                    currentRatio);
            if (currentRatio >= 1f)
            {
				durationOver = true;
            }
            if ((moveStyle == Move_MoveToTargetPos) && target &&
            		(!targetReached))
            {
				// Once true, this stays true for the launch.
				targetReached = target.Contains(myTransform.position, true);
            }
            break;
        case Move_MoveToTargetPosThru:
            Vector3		moveVector =
                moveTowardVector * (moveSpeed * Time.deltaTime);
            myTransform.position += moveVector;
			//
			if (watchHitDetector)
			{
				Vector3			monsterChecker = myTransform.position;
				CharBase		checkedChar;
				for (int x = 0; x < watchDontHitDetectorListSize; x++)
				{
					checkedChar = charBaseDontHitList[x];
					if ( checkedChar && checkedChar.meAlive && !checkedChar.meInvincible )
					{
						if ( checkedChar.Contains(monsterChecker, true) )
						{
							// Clearing the entry means each character triggers charBaseGotHit at
							// most once per launch.
							charBaseDontHitList[x] = null;
							charBaseGotHitResponder.charBaseGotHit(checkedChar);
						}
					}
				}
			}
			//
			if (activeElapse > 1f)
			{
				// After 1 s of travel, the effect ends once none of the counted renderers is
				// visible to any camera.
				bool 	visible = false;
				int 	x = 0;
				while (!visible && (x < numIndiTransparency))
				{
					if (allControllerRenderers[x].isVisible)
					{
						visible = true;
					}
					x++;
				}
				if ( !visible )
				{
					durationOver = true;
				}
			}
			//
            break;
        }
        //
        if (facingContStyle == FaceCont_AtAllUpdate)
        {
            updateFacing();
        }
        //
		bool			isOver = false;
		// A lost follow transform or a dead watched owner ends the effect at once, ignoring
		// keepAlive and any remaining time.
		if (hadToDestroy)
		{
			isOver = true;
		}
		else if (watchForOwnerDie)
		{
			if (owner && !owner.meAlive)
			{
				isOver = true;
			}
		}
		if (isOver)
		{
			Hide();
			coreDone();
		}
		else if (durationOver)
        {
            totalEffectDuration	-= Time.deltaTime;
            if (totalEffectDuration <= 0f)
            {
    			// With keepAlive the effect stays visible but is still marked done.
    			if ( !keepAlive )
    			{
    				Hide();
    			}
				coreDone();
            }
        }
    }
    //
    public void PlayAnimation( string animName )
    {
        bool	playResponse = myAnimation.Play( animName );
    }
    //
    public void StopAnimation()
    {
        myAnimation.Stop();
    }
    //
	public void SetKeepAlive( bool forced )
	{
		keepAlive = forced;
	}
    //
    private void turnFaceBeforeMove()
    {
    	if (targetTrans)
    	{
    		targetPos = targetTrans.position;
    	}
        // The angle is measured in screen space from the current facing (+x or flipped -x).
        // Example: facing right with the target straight up on screen gives a dot of 0, so 90°,
        // and positive cross.z keeps it at +90.
        Vector3 toTargetVector =
            mainCam.WorldToScreenPoint(targetPos) -
            mainCam.WorldToScreenPoint(myTransform.position);
        toTargetVector.Normalize();
        //
        float angle, sign;
        Vector3 cross;
        if (myTransform.localScale.x > 0)
        {
            Vector3 refVector = Vector3.right;
            angle = Vector3.Dot(refVector, toTargetVector);
            cross = Vector3.Cross(refVector, toTargetVector);
        }
        else
        {
            Vector3 refVector = Vector3.left;
            angle = Vector3.Dot(toTargetVector, refVector);
            cross = Vector3.Cross(toTargetVector, refVector);
        }
        angle = (Mathf.Acos(angle)) * Mathf.Rad2Deg;
        if (cross.z < 0)
        {
            angle *= -1;
        }
		myGeometery.rotation = Quaternion.Euler(BattleDirector.CameraTiltAngle, 0, angle);
		//
		myTransform.localScale = myTransform.localScale;
    }
    //
    public void Show()
    {
        enabled = true;
        GameUtil.SetRenderersEnabled( allControllerRenderers, true );
    }
    //
    public void Hide()
    {
        // Disabling the component also stops LateUpdate until Show.
        enabled = false;
        GameUtil.SetRenderersEnabled( allControllerRenderers, false );
    }
    //
    private void followActiveCameraNode()
    {
        gameObject.transform.LookAt(
                gameObject.transform.position + mainCamTrans.rotation * Vector3.back,
                mainCamTrans.rotation * Vector3.up);
    }
    //
    public void Dismiss(bool immediately = false)
	{
		// immediately only zeroes the countdown. A move-to-target effect still waits until it
		// arrives.
		if (immediately)
		{
			totalEffectDuration = 0f;
		}
		//
		forceFreeEffect = true;
		// If the effect is still running, coreDone destroys it when it finishes.
		if ( done )
		{
			Destroy(gameObject);
		}
	}
    // ////////////////////////////
	public static void CreateAll(SimpleEffect[] effectHook,
			string[] effectName, CharBase owner_ = null, string[] ownerNodeName = null,
			CharBase target_ = null, string[] targetNodeName = null,
			int mv = SimpleEffect.Move_Stationary,
			int fc = SimpleEffect.Face_SameAsOwner,
			int fcCont = SimpleEffect.FaceCont_AtLaunceOnly)
	{
		// effectHook must be at least as long as effectName, and the node-name arrays are indexed
		// the same way. Null names leave their slot untouched.
		string	oneAnimName;
		string	ownerNodename;
		string	targetNodename;
		//
		int	 i = 0;
		int sMax = effectName.Length;
		for (i = 0; i < sMax; ++i)
		{
			oneAnimName = effectName[i];
			if ( oneAnimName == null )
				continue;
			//
			ownerNodename = null;
			if (ownerNodeName != null)
			{
				if (ownerNodeName[i] != null)
				{
					ownerNodename = ownerNodeName[i];
				}
			}
			//
			targetNodename = null;
			// Target node names are ignored when there is no target.
			if ((target_ != null) && (targetNodeName != null))
			{
				if (targetNodeName[i] != null)
				{
					targetNodename = targetNodeName[i];
				}
			}
			//
			effectHook[i] =
					Spawn(oneAnimName, owner_, 
							ownerNodename, target_, targetNodename,
							mv, fc, fcCont);
		}
	}
	//
	//
	public static SimpleEffect Spawn(string effectName, CharBase owner_ = null, 
			string ownerNodeName = null,
			CharBase target_ = null, string targetNodeName = null,
			int mv = SimpleEffect.Move_Stationary,
			int fc = SimpleEffect.Face_SameAsOwner,
			int fcCont = SimpleEffect.FaceCont_AtLaunceOnly)
	{
		Object prefab = Resources.Load(effectName);
		GameObject aliveUnit = (GameObject)GameObject.Instantiate(prefab);
		SimpleEffect scriptunit = aliveUnit.GetComponent<SimpleEffect>();
		if (scriptunit == null)
		{
			// Instantiate and AddComponent run Awake, which sets the static calc used below.
			scriptunit = aliveUnit.AddComponent<SimpleEffect>();
		}
		//
		Transform ownerTransform = null;
		if (ownerNodeName != null)
		{
			// A non-null ownerNodeName requires an owner.
			ownerTransform = owner_.handControlNode.Find(ownerNodeName);
			Asserter.Assert(ownerTransform != null, null);
		}
		if (ownerTransform == null)
		{
			if (owner_ != null)
			{
				ownerTransform = owner_.handControlNode;
			}
		}
		//
		Transform targetTransform = null;
		if (target_ != null)
		{
			if (targetNodeName != null)
			{
				targetTransform = target_.handControlNode.Find(targetNodeName);
				Asserter.Assert(targetTransform != null, null);
			}
			if (targetTransform == null)
			{
				targetTransform = target_.handControlNode;
			}
		}
		//
		scriptunit.Setup(owner_, ownerTransform, target_, targetTransform, mv);
		scriptunit.SetFaceMode(fc);
		scriptunit.SetFaceContMode(fcCont);
		// A prefab flagged followOwnerNode overrides the requested move mode.
		if (scriptunit.followOwnerNode)
		{
			scriptunit.SetMoveMode(Move_FollowOwnerTrans);
		}
		//
		LocalizedText		effectMateriaIndiTreat = null;
		// Any exception from the lookup, such as a missing entry, is ignored and no swap is
		// applied.
		try
		{
			effectMateriaIndiTreat = calc.EffectSwaps[effectName];
		}
		catch (System.Exception)
		{
		}
		if ( effectMateriaIndiTreat != null )
		{
			scriptunit.ApplyMaterialSwap( effectMateriaIndiTreat );
		}
		//
		return scriptunit;
	}
	//
	public static void DestroyAll(SimpleEffect[] effectHook)
	{
		// A null array is accepted, and destroyed slots are set to null.
		if ( effectHook == null )
			return;
		//
		int	 i = 0;
		int sMax = effectHook.Length;
		for (i = 0; i < sMax; ++i)
		{
			SimpleEffect		ho = effectHook[i];
			if ( ho != null )
			{
				Destroy(ho.gameObject);
				effectHook[i] = null;
			}
		}
	}
	//
    public void SetRenderQueue(int toLayer)
    {
		GameUtil.SetRenderQueue(allControllerRenderers, toLayer);
    }
}
