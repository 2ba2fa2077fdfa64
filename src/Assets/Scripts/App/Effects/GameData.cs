/*
 * Holds the game's data tables, read from CSV text assets, together with the player's session,
 * which it keeps in PlayerPrefs. LoadAll parses each table once into arrays indexed by ID, reading
 * cells through the nested Table by header name, with defaults for empty cells. ClearSession,
 * NewGame and Load rebuild the session fields. Save, Load and DeleteSlot all run Sync, a single
 * list of keys that is written, read or deleted by mode, so the three operations always cover the
 * same keys. The town and battle parts build shop stock, recruit lists and random item drops from
 * Items and Passed.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace App.Effects
{
  public sealed partial class GameData
  {
    public const int StartMoney = 500;
    /// <summary>
    /// These select what SyncInt, SyncFloat and SyncInts do with each key during one Sync pass.
    /// </summary>
    private const int ModeSave = 0;
    private const int ModeLoad = 1;
    private const int ModeDelete = 2;

    public int RecruitsSeen;
    /// <summary>
    /// Kept after LoadAll so that ReadPlayers can rebuild Occupations from the table on every
    /// NewGame and Load.
    /// </summary>
    private Table playerTable;
    /// <summary>
    /// Real time at the last reset or save; Save adds the time elapsed since then to PlayTime.
    /// </summary>
    private float playStamp;
    private int syncMode;
    private string syncPrefix;

    /// <summary>
    /// Money and coins both read and write GoldAmount, so they never differ.
    /// </summary>
    public int Money
    {
      get { return this.GoldAmount; }
      set { this.GoldAmount = value; }
    }

    public int coins
    {
      get { return this.GoldAmount; }
      set { this.GoldAmount = value; }
    }

    public Occupation[] Players
    {
      get { return this.Occupations; }
    }

    /// <summary>
    /// The new object is not kept here; the method returns whatever GameData.instance holds once
    /// construction is done.
    /// </summary>
    public static GameData GetInstance()
    {
      if (GameData.instance == null)
      {
        new GameData();
      }
      return GameData.instance;
    }

    public static bool IsSoundEnabled()
    {
      return GameData.GetInstance().IsSoundOn;
    }

    /// <summary>
    /// Music and Sound default to 1, so missing prefs mean on. These keys carry no slot prefix,
    /// unlike the slot copies that Sync writes.
    /// </summary>
    private void LoadSettings()
    {
      this.IsMusicOn = PlayerPrefs.GetInt("Music", 1) != 0;
      this.IsSoundOn = PlayerPrefs.GetInt("Sound", 1) != 0;
      this.LastSlot = PlayerPrefs.GetInt("LastSlot", 0);
      this.ClearSession();
    }

    #region tables
    /// <summary>
    /// The IsLoaded guard makes every call after the first a no-op, whatever assets it is given.
    /// ReadUnitIds must run before ReadEnemies and ReadStages, because both resolve text IDs
    /// through UnitIndex.
    /// </summary>
    public static void LoadAll(TextAsset simpleEffectCSV, TextAsset itemCSV, TextAsset playerAbilityCSV, TextAsset enemyAbilityCSV, TextAsset playerClassBaseStatCSV, TextAsset enemyClassBaseStatCSV, TextAsset playerCSV, TextAsset petCSV, TextAsset enemyIDTxt, TextAsset enemyCSV, TextAsset stageCSV, TextAsset arenaCSV)
    {
      GameData data = GameData.GetInstance();
      if (data.IsLoaded)
      {
        return;
      }
      data.ReadEffectSwaps(new Table(simpleEffectCSV));
      data.ReadItems(new Table(itemCSV));
      data.ReadAbilities(new Table(playerAbilityCSV), true);
      data.ReadAbilities(new Table(enemyAbilityCSV), false);
      GameData.ReadLevels(new Table(playerClassBaseStatCSV), data.PlayerClassStats);
      GameData.ReadLevels(new Table(enemyClassBaseStatCSV), data.EnemyClassStats);
      data.playerTable = new Table(playerCSV);
      data.ReadPlayers();
      data.ReadPets(new Table(petCSV));
      data.ReadUnitIds(enemyIDTxt);
      data.ReadEnemies(new Table(enemyCSV));
      data.ReadStages(new Table(stageCSV));
      data.ReadArenas(new Table(arenaCSV));
      data.IsLoaded = true;
    }

    public static void SetupSession(TextAsset simpleEffectCSV, TextAsset itemCSV, TextAsset playerAbilityCSV, TextAsset enemyAbilityCSV, TextAsset playerClassBaseStatCSV, TextAsset enemyClassBaseStatCSV, TextAsset playerCSV, TextAsset petCSV, TextAsset enemyIDTxt, TextAsset enemyCSV, TextAsset stageCSV, TextAsset arenaCSV)
    {
      GameData.LoadAll(simpleEffectCSV, itemCSV, playerAbilityCSV, enemyAbilityCSV, playerClassBaseStatCSV, enemyClassBaseStatCSV, playerCSV, petCSV, enemyIDTxt, enemyCSV, stageCSV, arenaCSV);
    }

    private void ReadEffectSwaps(Table t)
    {
      foreach (string[] row in t.Rows)
      {
        // Column 0 is the key and the cells after it come in pairs. A 5-cell row gives count 2
        // with pairs (1,2) and (3,4); in a 4-cell row the last cell has no partner and is dropped.
        int count = (row.Length - 1) / 2;
        LocalizedText swap = new LocalizedText();
        swap.NodeNames = new string[count];
        swap.MaterialNodeNames = new string[count];
        for (int i = 0; i < count; i++)
        {
          swap.NodeNames[i] = row[1 + 2 * i];
          swap.MaterialNodeNames[i] = row[2 + 2 * i];
        }
        // A later row with the same key replaces the earlier one.
        this.EffectSwaps[row[0]] = swap;
      }
    }

    private void ReadItems(Table t)
    {
      foreach (string[] row in t.Rows)
      {
        // Every Table accessor reads the current Row, so it must be set before any of them is
        // used.
        t.Row = row;
        ItemData item = new ItemData();
        item.ItemId = t.Int("ID", 0);
        item.ItemName = t.Text("Name");
        item.CategoryIndex = t.Name("Category", ItemData.ItemCategories, 0);
        item.KindIndex = t.Name("Kind", ItemData.ItemKinds, -1);
        // SizeIndex reads the same Kind cell as KindIndex but through plain IndexOf, so it is -1
        // without any assertion when the text is not a size name.
        item.SizeIndex = Array.IndexOf<string>(ItemData.ItemSizes, t.Text("Kind"));
        item.IconIndex = t.Int("Icon", 0);
        item.TextureIndex = t.Int("Texture", 0);
        item.WeaponSkinIndex = t.Int("Skin", 0);
        item.Price = t.Int("Price", 0);
        // Integer division rounds down, so a price of 125 sells for 62.
        item.SellPrice = item.Price / 2;
        item.Grade = t.Int("Grade", 0);
        item.Source = t.Int("Source", ItemData.Source0);
        item.RequiredLevel = t.Int("Unlock", -1);
        item.StatIndex = t.Name("Stat", ItemData.StatNames, -1);
        item.StatValue = t.Float("Value", 0f);
        item.TargetGroupIndex = t.Name("Target", ItemData.TargetGroups, ItemData.TargetSelf);
        item.UpgradeId = t.Int("Upgrade", 0);
        item.UpgradeCost = t.Int("UpgradeCost", 0);
        item.Description = t.Text("Desc");
        // A duplicate ID overwrites the earlier item.
        this.Items[item.ItemId] = item;
      }
    }

    private void ReadAbilities(Table t, bool forPlayers)
    {
      foreach (string[] row in t.Rows)
      {
        t.Row = row;
        AbilityDef def = new AbilityDef();
        def.AbilityId = t.Int("ID", 0);
        def.SourceKey = t.Text("Name");
        def.AbilityLabel = t.Text("Desc");
        def.IsPassive = t.Bool("Passive");
        def.TargetType = t.Name("Target", AbilityDef.TargetTypes, AbilityDef.TargetSelf);
        def.TriggerType = t.Name("Trigger", AbilityDef.TriggerTypes, AbilityDef.TriggerAlways);
        def.AbilityOwner = t.Int("Order", -1);
        def.ConditionTag = t.Text("Tag");
        def.TargetRadius = t.Float("Range", 0f);
        def.CastTime = t.Float("Cast", 0f);
        def.Power = t.Float("Power", 0f);
        def.CoolDown = t.Float("CoolDown", 0f);
        def.FixedCoolDown = t.Float("FixedCD", 0f);
        GameData.ReadEffects(t.Text("Effects"), def);
        def.AnimationClip = t.Text("Anim");
        def.PrepareAnimation = t.Text("Prepare");
        def.ChargeLoopAnimation = t.Text("Charge");
        // The default is the field's current value, so an empty cell keeps whatever the AbilityDef
        // already holds.
        def.ActionTime = t.Float("ActionTime", def.ActionTime);
        def.ActionTimeMode = t.Int("ActionMode", 0);
        def.RecoverDelay = t.Float("Recover", 0f);
        def.FlashOnAction = t.Bool("FlashAction");
        def.FlashOnFly = t.Bool("FlashFly");
        def.FlashOnFinish = t.Bool("FlashFinish");
        def.StartEffect = t.Text("Start");
        def.StartEffectNode = t.Name("StartNode", CharBase.ARRAY_CHOICES, CharBase.ARRAY_BODY);
        def.ReleaseEffect = t.Text("Release");
        def.ProjectileName = t.Text("Fly");
        def.MoveType = t.Name("Move", AbilityDef.MoveTypes, -1);
        def.FlyEffectNode = t.Name("FlyNode", CharBase.ARRAY_CHOICES, CharBase.ARRAY_ATK);
        def.FlyTargetNode = t.Name("FlyTarget", CharBase.ARRAY_CHOICES, CharBase.ARRAY_BODY);
        def.MoveDuration = t.Float("FlyTime", 0f);
        def.FlyHoldTime = t.Float("FlyHold", 0f);
        def.FlyWait = t.Float("FlyWait", 0f);
        def.EndEffectName = t.Text("Finish");
        def.FinishEffectNode = t.Name("FinishNode", CharBase.ARRAY_CHOICES, CharBase.ARRAY_BODY);
        def.FinishDuration = t.Float("FinishTime", 0f);
        def.HitEffectName = t.Text("Hit");
        def.SecondEffectName = t.Text("Second");
        def.SecondEffectNode = t.Name("SecondNode", CharBase.ARRAY_CHOICES, CharBase.ARRAY_BODY);
        def.SecondDuration = t.Float("SecondTime", 0f);
        def.SecondEffectStatic = t.Bool("SecondStatic");
        def.AffectEffect = t.Text("Affect");
        def.AffectEffectNode = t.Name("AffectNode", CharBase.ARRAY_CHOICES, CharBase.ARRAY_BODY);
        def.RepeatInterval = t.Float("Interval", 0f);
        def.RecollectTargets = t.Bool("Recollect");
        def.OnScreenOnly = t.Bool("OnScreen");
        // The format is "r;g;b". For example, "1;0.5;0" gives Color(1, 0.5, 0), and UseTint is set
        // only when the cell is non-empty.
        string tint = t.Text("Tint");
        if (tint != null)
        {
          string[] rgb = tint.Split(';');
          def.UseTint = true;
          def.TintColor = new Color(GameData.ParseFloat(rgb[0]), GameData.ParseFloat(rgb[1]), GameData.ParseFloat(rgb[2]));
        }
        def.StartSound = t.Text("StartSound");
        def.CastSound = t.Text("CastSound");
        def.ReleaseSound = t.Text("ReleaseSound");
        def.FinishSound = t.Text("FinishSound");
        def.HitSound = t.Text("HitSound");
        def.SecondSound = t.Text("SecondSound");
        def.AffectSound = t.Text("AffectSound");
        if (forPlayers)
        {
          def.AbilityGroup = t.Name("Class", Occupation.OccupationNames, 0);
          // Player abilities are filed per class and ID, while enemy abilities go into one flat
          // array.
          this.ShopRows[def.AbilityGroup][def.AbilityId] = def;
        }
        else
        {
          this.EnemyAbilities[def.AbilityId] = def;
        }
      }
      if (forPlayers)
      {
        // Each class gets an identity order 0..n-1, where n is the length of its ShopRows array,
        // not the number of rows read.
        for (int i = 0; i < this.AbilityOrder.Length; i++)
        {
          this.AbilityOrder[i] = new int[this.ShopRows[i].Length];
          for (int j = 0; j < this.AbilityOrder[i].Length; j++)
          {
            this.AbilityOrder[i][j] = j;
          }
        }
      }
    }

    /// <summary>
    /// Parses entries of the form "Name(arg)=value" separated by ';'. For example,
    /// "Heal(Spark)=2.5" stores the index of Heal, the name Spark and the value 2.5. The value
    /// comes after the last '=' and the argument lies between the first '(' and the last ')'.
    /// Entries are appended at EffectCount, so the effect arrays must have room for all of them.
    /// </summary>
    private static void ReadEffects(string text, AbilityDef def)
    {
      if (text == null)
      {
        return;
      }
      foreach (string entry in text.Split(';'))
      {
        string name = entry.Trim();
        if (name.Length == 0)
        {
          continue;
        }
        float value = 0f;
        int equals = name.LastIndexOf('=');
        if (equals != -1)
        {
          value = GameData.ParseFloat(name.Substring(equals + 1));
          name = name.Substring(0, equals);
        }
        string arg = null;
        int open = name.IndexOf('(');
        if (open != -1)
        {
          arg = name.Substring(open + 1, name.LastIndexOf(')') - open - 1);
          name = name.Substring(0, open);
        }
        // Names are trimmed and must match an entry of EffectTypeNames.
        int key = Array.IndexOf<string>(AbilityDef.EffectTypeNames, name.Trim());
        Asserter.Assert(key != -1, "Unknown effect: " + name);
        def.EffectKeys[def.EffectCount] = key;
        def.EffectNames[def.EffectCount] = arg;
        def.EffectValues[def.EffectCount] = value;
        def.EffectCount++;
      }
    }

    private static void ReadLevels(Table t, StatBlock[] levels)
    {
      foreach (string[] row in t.Rows)
      {
        t.Row = row;
        StatBlock level = new StatBlock();
        level.StatHealth = t.Int("Health", 0);
        level.StatAttack = t.Int("Attack", 0);
        level.StatDefense = t.Int("Defense", 0);
        level.StatCritical = t.Int("Critical", 0);
        // Rows are placed by their Level column, so the order of rows in the file does not matter.
        levels[t.Int("Level", 0)] = level;
      }
    }

    /// <summary>
    /// Shared by players, pets and enemies. Columns whose default is the field's current value keep
    /// the object's own default when the cell is empty. Only index 0 of each per-level stat array
    /// is filled from the table.
    /// </summary>
    private void ReadCharacter(Table t, CharacterConfig c)
    {
      c.CharacterName = t.Text("Name");
      c.Level = t.Int("Level", 1);
      c.RootPath = t.Text("Prefab");
      c.PrefabPath = c.RootPath;
      c.EffectScale = t.Float("EffectScale", 1f);
      c.HealthSteps[0] = t.Int("HP", c.HealthSteps[0]);
      c.AttackSteps[0] = t.Int("ATK", c.AttackSteps[0]);
      c.DefenseSteps[0] = t.Int("DEF", c.DefenseSteps[0]);
      c.CriticalSteps[0] = t.Int("Crit", c.CriticalSteps[0]);
      c.SpeedScales[0] = t.Float("Speed", c.SpeedScales[0]);
      c.AttackIntervals[0] = t.Float("Interval", c.AttackIntervals[0]);
      c.skillPower[0] = t.Int("SkillPower", 0);
      c.spellPower[0] = t.Int("SpellPower", c.spellPower[0]);
      c.spellDefense[0] = t.Int("SpellDefense", c.spellDefense[0]);
      c.healBonus[0] = t.Int("HealBonus", c.healBonus[0]);
      c.regenRate[0] = t.Float("Regen", c.regenRate[0]);
      c.walkAnimSpeed = t.Float("Walk", c.walkAnimSpeed);
      c.IsRanged = t.Bool("Ranged");
      c.atkRangeType = t.Int("AtkType", CharBase.ATK_RANGE_IMME);
      c.searchType = t.Int("Search", c.searchType);
      c.counterMode = t.Int("Counter", 0);
      c.randomRetarget = t.Bool("Retarget");
      c.canMoveWhileAttacking = t.Bool("MoveAtk");
      c.hitTiming = t.Float("HitTiming", 0f);
      c.bonusDamage = t.Float("Bonus", 0f);
      c.useRootNodes = t.Bool("RootNodes");
      // ?? keeps the existing node name for an empty cell, while extraNode, extra2Node and
      // attackNode become null in that case.
      c.bodyNode = t.Text("BodyNode") ?? c.bodyNode;
      c.headNode = t.Text("HeadNode") ?? c.headNode;
      c.legNode = t.Text("LegNode") ?? c.legNode;
      c.extraNode = t.Text("ExtraNode");
      c.extra2Node = t.Text("Extra2Node");
      c.attackNode = t.Text("AtkNode");
      c.AttackEffect = t.Text("AtkEffect");
      c.HitEffect = t.Text("HitEffect");
      c.projectileEffect = t.Text("Projectile");
      c.impactEffect = t.Text("Impact");
      c.projectileDelay = t.Float("ProjectileDelay", 0f);
      c.deathEffectDelay = t.Float("DeathDelay", 0f);
      c.AttackSound = t.Text("AtkSound");
      c.HitSound = t.Text("HitSound");
      c.DeathSound = t.Text("DieSound");
    }

    private void ReadPlayers()
    {
      Table t = this.playerTable;
      if (t == null)
      {
        return;
      }
      // Clearing first means that characters from an earlier session never survive; each NewGame
      // or Load starts from fresh table values.
      Array.Clear(this.Occupations, 0, this.Occupations.Length);
      foreach (string[] row in t.Rows)
      {
        t.Row = row;
        Occupation o = new Occupation();
        o.CharacterId = t.Int("ID", 0);
        this.ReadCharacter(t, o);
        // An empty Class cell means JobRancher, and the title is taken from the name list by that
        // index.
        o.OccupationId = t.Name("Class", Occupation.OccupationNames, Occupation.JobRancher);
        o.OccupationTitle = Occupation.OccupationNames[o.OccupationId];
        o.Cost = t.Int("Fee", 0);
        o.UnlockLevel = t.Int("Unlock", -1);
        o.IsUnlocked = t.Bool("Start");
        // The portrait defaults to the character's own ID.
        o.PortraitIndex = t.Int("Portrait", o.CharacterId);
        o.Description = t.Text("Bio");
        foreach (int kind in t.Names("Weapons", ItemData.ItemKinds))
        {
          o.CanUseWeapon[kind] = true;
        }
        foreach (int size in t.Names("Armors", ItemData.ItemSizes))
        {
          o.CanUseArmor[size] = true;
        }
        int[] equipment = t.Ints("Equip");
        // Copies as many IDs as fit. Five IDs into four slots copies four; fewer IDs leave the
        // remaining slots as they were constructed.
        Array.Copy(equipment, o.Equipment, Math.Min(equipment.Length, o.Equipment.Length));
        this.Occupations[o.CharacterId] = o;
        // Recalculate runs after all fields are set, since it works from them.
        o.Recalculate();
      }
    }

    private void ReadPets(Table t)
    {
      foreach (string[] row in t.Rows)
      {
        t.Row = row;
        CharacterAnimConfig pet = new CharacterAnimConfig();
        pet.CharacterId = t.Int("ID", 0);
        this.ReadCharacter(t, pet);
        this.Pets[pet.CharacterId] = pet;
      }
    }

    private void ReadUnitIds(TextAsset enemyIDTxt)
    {
      string[][] lines = GameUtil.GetParseCSV(enemyIDTxt.text, 0, true);
      this.UnitIds = new string[lines.Length];
      this.SaveValues = new int[lines.Length];
      for (int i = 0; i < lines.Length; i++)
      {
        this.UnitIds[i] = lines[i][0];
        // SaveValues[i] is the line's own index, which GetValue later returns for that ID.
        this.SaveValues[i] = i;
      }
    }

    private void ReadEnemies(Table t)
    {
      foreach (string[] row in t.Rows)
      {
        t.Row = row;
        CharacterPreset preset = new CharacterPreset();
        // The ID cell is text and must appear in the enemy ID list; UnitIndex turns it into that
        // list position.
        preset.CharacterId = this.UnitIndex(t.Text("ID"));
        this.ReadCharacter(t, preset);
        preset.SpawnType = t.Name("Spawn", CharacterPreset.SpawnTypeNames, CharacterPreset.SpawnLeft);
        // Unused ability slots hold -1. Listed IDs fill the slots from 0 and also set
        // AbilityEnabled at the ability's ID.
        for (int i = 0; i < preset.AbilityIds.Length; i++)
        {
          preset.AbilityIds[i] = -1;
        }
        int[] abilities = t.Ints("Abilities");
        for (int i = 0; i < abilities.Length; i++)
        {
          preset.AbilityIds[i] = abilities[i];
          preset.AbilityEnabled[abilities[i]] = true;
        }
        preset.DeathEffectName = t.Text("Effect");
        preset.BossId = t.Text("Boss");
        // Any non-empty Boss cell makes the preset a boss.
        preset.IsBoss = preset.BossId != null;
        preset.BossPosition = new Vector3(t.Float("BossX", 0f), 0f, t.Float("BossZ", 0f));
        preset.VanishOnDeath = t.Bool("Vanish");
        preset.VanishDelay = t.Float("VanishTime", 0f);
        this.Presets[preset.CharacterId] = preset;
      }
    }

    private void ReadStages(Table t)
    {
      foreach (string[] row in t.Rows)
      {
        t.Row = row;
        BattleSlot stage = new BattleSlot();
        stage.StageId = t.Int("ID", 0);
        stage.Name = t.Text("Name");
        stage.Description = t.Text("Desc");
        stage.UnlockStage = t.Int("Unlock", -1);
        stage.RewardGrade = t.Int("Grade", 0);
        stage.coinReward = t.Int("Coins", 0);
        stage.expReward = t.Int("Exp", 0);
        stage.speaker = t.Text("Speaker");
        // Waves are read as Wave1, Wave2 and so on up to MaxActions, stopping at the first empty
        // column. So Wave1="a;b", an empty Wave2 and Wave3="c" give a single wave.
        for (int wave = 0; wave < BattleSlot.MaxActions; wave++)
        {
          string[] units = t.List("Wave" + (wave + 1));
          if (units.Length == 0)
          {
            break;
          }
          stage.Waves[wave] = new ScanSettings();
          stage.Waves[wave].EnemyIds = new int[units.Length];
          for (int i = 0; i < units.Length; i++)
          {
            stage.Waves[wave].EnemyIds[i] = this.UnitIndex(units[i]);
          }
        }
        this.Stages[stage.StageId] = stage;
      }
    }

    private void ReadArenas(Table t)
    {
      foreach (string[] row in t.Rows)
      {
        t.Row = row;
        ActionState arena = new ActionState();
        arena.StageId = t.Int("Stage", 0);
        arena.Name = t.Text("Name");
        arena.Description = t.Text("Desc");
        arena.UnlockStage = t.Int("Unlock", 0);
        arena.CoinsPerKill = t.Int("Coins", 0);
        arena.RewardGrade = t.Int("Grade", 0);
        arena.KillThresholds = t.Ints("Thresholds");
        // Arenas are indexed by their ID column, which is separate from the Stage they point to.
        this.ArenaStates[t.Int("ID", 0)] = arena;
      }
    }

    private int UnitIndex(string id)
    {
      int index = Array.IndexOf<string>(this.UnitIds, id);
      Asserter.Assert(index != -1, "Unknown unit id: " + id);
      return index;
    }

    private static float ParseFloat(string text)
    {
      // Invariant culture makes "0.5" parse the same whatever the system locale is.
      return float.Parse(text.Trim(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The first parsed line is the header; Rows holds the remaining lines, and the accessors find
    /// a column by its header name in the current Row.
    /// </summary>
    private sealed class Table
    {
      public string[][] Rows;
      public string[] Row;
      private string[] head;

      public Table(TextAsset asset)
      {
        string[][] lines = GameUtil.GetParseCSV(asset.text, 0, true);
        this.head = lines[0];
        // A file with only a header line yields zero rows.
        this.Rows = new string[lines.Length - 1][];
        Array.Copy(lines, 1, this.Rows, 0, this.Rows.Length);
      }

      public string Text(string column)
      {
        int index = Array.IndexOf<string>(this.head, column);
        // An unknown column, a row too short to reach the column, or an empty cell all give null,
        // so every accessor falls back to its default the same way.
        if (index == -1 || index >= this.Row.Length || this.Row[index].Length == 0)
        {
          return null;
        }
        return this.Row[index];
      }

      public int Int(string column, int value)
      {
        string text = this.Text(column);
        return text == null ? value : GameUtil.ParseInt(text);
      }

      public float Float(string column, float value)
      {
        string text = this.Text(column);
        return text == null ? value : GameData.ParseFloat(text);
      }

      public bool Bool(string column)
      {
        string text = this.Text(column);
        // Any non-empty text other than "0" counts as true, so "false" is true.
        return text != null && text != "0";
      }

      public int Name(string column, string[] names, int value)
      {
        string text = this.Text(column);
        if (text == null)
        {
          return value;
        }
        int index = Array.IndexOf<string>(names, text);
        Asserter.Assert(index != -1, "Unknown " + column + ": " + text);
        return index;
      }

      public string[] List(string column)
      {
        string text = this.Text(column);
        // Splits on ';' and drops empty pieces, so "3;;5;" gives ["3","5"]. Pieces are not trimmed
        // here; Names trims them itself.
        return text == null ? new string[0] : text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
      }

      public int[] Ints(string column)
      {
        string[] items = this.List(column);
        int[] values = new int[items.Length];
        for (int i = 0; i < items.Length; i++)
        {
          values[i] = GameUtil.ParseInt(items[i]);
        }
        return values;
      }

      public int[] Names(string column, string[] names)
      {
        string[] items = this.List(column);
        int[] values = new int[items.Length];
        for (int i = 0; i < items.Length; i++)
        {
          values[i] = Array.IndexOf<string>(names, items[i].Trim());
          Asserter.Assert(values[i] != -1, "Unknown " + column + ": " + items[i]);
        }
        return values;
      }
    }
    #endregion

    #region session
    /// <summary>
    /// Resets every session field. -1 marks an empty slot in Team, Recruited, the four inventories
    /// and the shop stock, and the loop over 4 matches categories 0-3 of GetInventory.
    /// </summary>
    private void ClearSession()
    {
      GameUtil.Fill<int>(this.Team, -1);
      GameUtil.Fill<int>(this.Recruited, -1);
      for (int i = 0; i < 4; i++)
      {
        GameUtil.Fill<int>(this.GetInventory(i), -1);
        GameUtil.Fill<int>(this.ShopStock[i], -1);
      }
      Array.Clear(this.Passed, 0, this.Passed.Length);
      Array.Clear(this.ArenaBestKills, 0, this.ArenaBestKills.Length);
      this.GoldAmount = 0;
      this.RecruitsSeen = 0;
      this.PlayTime = 0f;
      this.LastLevel = 0;
      this.CurrentChapter = 0;
      this.MapSelectedIndex = -1;
      this.MapSelectedIsArena = false;
      this.IsDirty = false;
      this.IsTutorial = false;
      this.BattleWon = false;
      this.SaveVersion = 0;
      this.playStamp = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Starts a session with fresh character data, the tutorial flag and StartMoney. Unlocked
    /// characters are recruited in Occupations order, and the first TeamCount of them also join the
    /// team: 5 starters with TeamCount 3 give 5 recruits and a team of 3. KeepProgress then fills
    /// the shops.
    /// </summary>
    public void NewGame()
    {
      this.ClearSession();
      this.ReadPlayers();
      this.IsTutorial = true;
      this.GoldAmount = GameData.StartMoney;
      int count = 0;
      foreach (Occupation o in this.Occupations)
      {
        if (o != null && o.IsUnlocked)
        {
          this.Recruited[count] = o.CharacterId;
          if (count < GameData.TeamCount)
          {
            this.Team[count] = o.CharacterId;
          }
          count++;
        }
      }
      this.KeepProgress();
      this.isInitialized = true;
    }

    public void Save()
    {
      float now = Time.realtimeSinceStartup;
      // PlayTime is brought up to date before the write, so the saved time includes the current
      // stretch of play.
      this.PlayTime += now - this.playStamp;
      this.playStamp = now;
      this.Sync(this.LastSlot, GameData.ModeSave);
      // The slot's Name key holds the save time, and its presence is what HasSave tests.
      PlayerPrefs.SetString(GameData.SlotKey(this.LastSlot) + "Name", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
      PlayerPrefs.SetInt("LastSlot", this.LastSlot);
      PlayerPrefs.SetInt("Music", this.IsMusicOn ? 1 : 0);
      PlayerPrefs.SetInt("Sound", this.IsSoundOn ? 1 : 0);
      PlayerPrefs.Save();
    }

    public void Load()
    {
      this.ClearSession();
      // Occupations must exist before Sync, because Sync only loads per-character keys for
      // characters that are present.
      this.ReadPlayers();
      this.Sync(this.LastSlot, GameData.ModeLoad);
      foreach (Occupation o in this.Occupations)
      {
        if (o != null)
        {
          // Recalculate runs after saved levels and equipment have been loaded.
          o.Recalculate();
        }
      }
      // Resetting the stamp keeps time spent before the load out of PlayTime.
      this.playStamp = Time.realtimeSinceStartup;
      this.isInitialized = true;
    }

    public static bool HasSave(int slot)
    {
      return PlayerPrefs.HasKey(GameData.SlotKey(slot) + "Name");
    }

    public static string GetSaveName(int slot)
    {
      return PlayerPrefs.GetString(GameData.SlotKey(slot) + "Name", string.Empty);
    }

    public static float GetPlayTime(int slot)
    {
      return PlayerPrefs.GetFloat(GameData.SlotKey(slot) + "PlayTime", 0f);
    }

    public static void DeleteSlot(int slot)
    {
      // Delete mode removes every key that Sync lists and leaves the in-memory values unchanged.
      // The Name key is not in that list, so it is removed separately.
      GameData.GetInstance().Sync(slot, GameData.ModeDelete);
      PlayerPrefs.DeleteKey(GameData.SlotKey(slot) + "Name");
      PlayerPrefs.Save();
    }

    public bool GetHasLoadBefore()
    {
      return this.isInitialized;
    }

    /// <summary>
    /// Loads LastSlot if it has a save and otherwise starts a new game; both paths set
    /// isInitialized, which GetHasLoadBefore reports.
    /// </summary>
    public void SetLoadBefore()
    {
      if (GameData.HasSave(this.LastSlot))
      {
        this.Load();
      }
      else
      {
        this.NewGame();
      }
    }

    private static string SlotKey(int slot)
    {
      // Slot 2 gives "Slot2.", so its keys look like "Slot2.Money" or "Slot2.Char7.Level".
      return "Slot" + slot + ".";
    }

    /// <summary>
    /// Each helper receives the current value and returns the value to assign back. Load returns
    /// the stored value, or the current one when the key is missing; save and delete return it
    /// unchanged. A field added here is saved, loaded and deleted alike.
    /// </summary>
    private void Sync(int slot, int mode)
    {
      this.syncMode = mode;
      this.syncPrefix = GameData.SlotKey(slot);
      this.GoldAmount = this.SyncInt("Money", this.GoldAmount);
      this.RecruitsSeen = this.SyncInt("Seen", this.RecruitsSeen);
      this.PlayTime = this.SyncFloat("PlayTime", this.PlayTime);
      this.LastLevel = this.SyncInt("LastLevel", this.LastLevel);
      this.CurrentChapter = this.SyncInt("Chapter", this.CurrentChapter);
      this.MapSelectedIndex = this.SyncInt("MapPin", this.MapSelectedIndex);
      this.SaveVersion = this.SyncInt("Version", this.SaveVersion);
      this.MapSelectedIsArena = this.SyncInt("MapArena", this.MapSelectedIsArena ? 1 : 0) != 0;
      // Key names do not always match field names; IsDirty is stored under "Arena".
      this.IsDirty = this.SyncInt("Arena", this.IsDirty ? 1 : 0) != 0;
      this.IsTutorial = this.SyncInt("Tutorial", this.IsTutorial ? 1 : 0) != 0;
      this.BattleWon = this.SyncInt("Won", this.BattleWon ? 1 : 0) != 0;
      this.IsMusicOn = this.SyncInt("Music", this.IsMusicOn ? 1 : 0) != 0;
      this.IsSoundOn = this.SyncInt("Sound", this.IsSoundOn ? 1 : 0) != 0;
      this.SyncInts("Team", this.Team);
      this.SyncInts("Recruited", this.Recruited);
      this.SyncBools("Passed", this.Passed);
      this.SyncInts("BestKills", this.ArenaBestKills);
      for (int i = 0; i < 4; i++)
      {
        this.SyncInts("Items" + i, this.GetInventory(i));
        this.SyncInts("Shop" + i, this.ShopStock[i]);
      }
      foreach (Occupation o in this.Occupations)
      {
        if (o == null)
        {
          continue;
        }
        string key = "Char" + o.CharacterId + ".";
        o.Level = this.SyncInt(key + "Level", o.Level);
        o.Experience = this.SyncInt(key + "Exp", o.Experience);
        this.SyncInts(key + "Equip", o.Equipment);
        this.SyncBools(key + "Learned", o.Learned);
        this.SyncBools(key + "Equipped", o.Equipped);
      }
    }

    private int SyncInt(string key, int value)
    {
      key = this.syncPrefix + key;
      switch (this.syncMode)
      {
      case GameData.ModeSave:
        PlayerPrefs.SetInt(key, value);
        return value;
      case GameData.ModeLoad:
        return PlayerPrefs.GetInt(key, value);
      default:
        PlayerPrefs.DeleteKey(key);
        return value;
      }
    }

    private float SyncFloat(string key, float value)
    {
      key = this.syncPrefix + key;
      switch (this.syncMode)
      {
      case GameData.ModeSave:
        PlayerPrefs.SetFloat(key, value);
        return value;
      case GameData.ModeLoad:
        return PlayerPrefs.GetFloat(key, value);
      default:
        PlayerPrefs.DeleteKey(key);
        return value;
      }
    }

    private void SyncInts(string key, int[] values)
    {
      key = this.syncPrefix + key;
      switch (this.syncMode)
      {
      case GameData.ModeSave:
        // Numbers are joined with commas in invariant culture, so [3,-1,7] becomes "3,-1,7".
        PlayerPrefs.SetString(key, string.Join(",", Array.ConvertAll<int, string>(values, v => v.ToString(CultureInfo.InvariantCulture))));
        break;
      case GameData.ModeLoad:
        string text = PlayerPrefs.GetString(key, string.Empty);
        // A missing or empty key leaves the array untouched. Extra saved numbers beyond the array
        // length are ignored, and a shorter list leaves the tail as it was.
        if (text.Length > 0)
        {
          string[] items = text.Split(',');
          for (int i = 0; i < items.Length && i < values.Length; i++)
          {
            values[i] = GameUtil.ParseInt(items[i]);
          }
        }
        break;
      default:
        PlayerPrefs.DeleteKey(key);
        break;
      }
    }

    private void SyncBools(string key, bool[] values)
    {
      // Bools go through SyncInts as 1 and 0 and are copied back, so only load mode changes them.
      int[] flags = Array.ConvertAll<bool, int>(values, v => v ? 1 : 0);
      this.SyncInts(key, flags);
      for (int i = 0; i < values.Length; i++)
      {
        values[i] = flags[i] != 0;
      }
    }
    #endregion

    #region town
    /// <summary>
    /// Category 0 is beverages, 1 weapons, 2 outfits, and any other value gives accessories.
    /// </summary>
    public int[] GetInventory(int category)
    {
      switch (category)
      {
      case 0:
        return this.BeverageIds;
      case 1:
        return this.WeaponIds;
      case 2:
        return this.OutfitIds;
      default:
        return this.AccessoryIds;
      }
    }

    /// <summary>
    /// Maps an item's type to the category that GetInventory uses; types it does not list go to 0.
    /// </summary>
    private static int InventoryOf(ItemData item)
    {
      switch (item.ItemType)
      {
      case ItemData.CategoryWeapon:
        return 1;
      case ItemData.CategoryHat:
      case ItemData.CategoryCloth:
        return 2;
      case ItemData.CategoryAcc:
        return 3;
      default:
        return 0;
      }
    }

    public static int FindEmptySlot(int[] inventory)
    {
      for (int i = 0; i < inventory.Length; i++)
      {
        // Both -1 from ClearSession and 0 count as an empty slot; the result is -1 when every slot
        // is full.
        if (inventory[i] <= 0)
        {
          return i;
        }
      }
      return -1;
    }

    private bool IsRecruitable(Occupation o)
    {
      // A character is recruitable when not yet recruited and either has no unlock level (-1) or
      // that stage has been passed.
      return Array.IndexOf<int>(this.Recruited, o.CharacterId) == -1 && (o.UnlockLevel == -1 || this.Passed[o.UnlockLevel]);
    }

    /// <summary>
    /// list must have room for every candidate. hasMoreLater becomes true when some unrecruited
    /// character is still locked.
    /// </summary>
    public void GetRecruitList(int[] list, ref int count, ref bool hasMoreLater)
    {
      count = 0;
      hasMoreLater = false;
      foreach (Occupation o in this.Occupations)
      {
        if (o == null || Array.IndexOf<int>(this.Recruited, o.CharacterId) != -1)
        {
          continue;
        }
        if (this.IsRecruitable(o))
        {
          list[count++] = o.CharacterId;
        }
        else
        {
          hasMoreLater = true;
        }
      }
    }

    public int CountRecruitable(ref bool hasMoreLater)
    {
      int count = 0;
      // A scratch array as long as Occupations can hold every possible candidate.
      this.GetRecruitList(new int[this.Occupations.Length], ref count, ref hasMoreLater);
      return count;
    }

    public int CountRecruitable()
    {
      bool hasMoreLater = false;
      return this.CountRecruitable(ref hasMoreLater);
    }

    public void SetupHousePointer()
    {
      // Only the first call marks all house hints pending; later calls leave them alone.
      if (!this.isReady)
      {
        this.isReady = true;
        for (int i = 0; i < this.HouseHintPending.Length; i++)
        {
          this.HouseHintPending[i] = true;
        }
      }
    }

    /// <summary>
    /// Rebuilds each shop category from scratch. It takes items whose Source is Source0, whose
    /// category matches and whose unlock stage has been passed, in ID order from 1, stopping when
    /// the stock array is full.
    /// </summary>
    public void KeepProgress()
    {
      for (int category = 0; category < this.ShopStock.Length; category++)
      {
        int[] stock = this.ShopStock[category];
        GameUtil.Fill<int>(stock, -1);
        int count = 0;
        for (int id = 1; id < this.Items.Length && count < stock.Length; id++)
        {
          ItemData item = this.Items[id];
          if (item != null && item.Source == ItemData.Source0 && GameData.InventoryOf(item) == category && (item.RequiredLevel == -1 || this.Passed[item.RequiredLevel]))
          {
            stock[count++] = id;
          }
        }
      }
    }
    #endregion

    #region battle
    public ItemData CreateItem(int grade)
    {
      ItemData found = null;
      // When no item has the requested grade, the next lower grade is tried, down to 0.
      for (; found == null && grade >= 0; grade--)
      {
        int count = 0;
        foreach (ItemData item in this.Items)
        {
          // Each matching item replaces found with chance 1/count, so every item of the grade is
          // equally likely; with three candidates the third wins 1 time in 3. Random.Range(0, n)
          // on ints never returns n.
          if (item != null && item.Grade == grade && UnityEngine.Random.Range(0, ++count) == 0)
          {
            found = item;
          }
        }
      }
      if (found != null)
      {
        int[] inventory = this.GetInventory(GameData.InventoryOf(found));
        int slot = GameData.FindEmptySlot(inventory);
        // With a full inventory the item is still returned but is not stored.
        if (slot != -1)
        {
          inventory[slot] = found.ItemId;
        }
      }
      return found;
    }

    public int GetValue(string key)
    {
      // Because SaveValues[i] equals i, this returns the key's position in UnitIds.
      return this.SaveValues[this.UnitIndex(key)];
    }
    #endregion
  }
}
