/*
 * Loads every game data table from the text assets assigned in the inspector once at startup, then
 * hands control to a component that forwards Unity lifecycle callbacks to a BattleDirector.
 */
using UnityEngine;
using App.Effects;

public class BrainLoader : MonoBehaviour
{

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

    void Start()
    {
        GameData.LoadAll(simpleEffectCSV,
            itemCSV,
            playerAbilityCSV,
            enemyAbilityCSV,
            playerClassBaseStatCSV,
            enemyClassBaseStatCSV,
            playerCSV,
            petCSV,
            enemyIDTxt,
            enemyCSV,
            stageCSV,
            arenaCSV);

        // GameData.LoadAll has already run by this point, so the director that BrainWrap creates
        // in Awake can use the loaded tables.
        gameObject.AddComponent<BrainWrap>();

        // This destroys only the loader component, leaving the GameObject and its BrainWrap in
        // place.
        Destroy(this);
    }
}

public class BrainWrap : MonoBehaviour
{
    BattleDirector director;

    void Awake()
    {
        // The director is built in Awake so it exists before Unity calls Start and Update, which
        // forward to it.
        director = new BattleDirector(this);

        director.Initialize();
    }

    public void Start()
    {
        director.Start();
    }

    public void OnApplicationPause(bool pause)
    {
        director.OnApplicationPause(pause);
    }

    public void OnApplicationQuit()
    {
        director.OnApplicationQuit();
    }

    void Update()
    {
        director.Update();
    }
}
