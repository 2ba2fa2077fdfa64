using UnityEngine;

namespace App.Effects
{
  public class CharacterConfig : CanObfusFull
  {
    private const int PartBody = 0;
    private const int PartHead = 1;
    private const int PartLeg = 2;
    public const string BodyPath = "root/back1/back2";
    public const string HeadPath = "root/back1/back2/chest/neck/head";
    public const string LegPath = "root/back1/RightLeg";
    public int CharacterId;
    public string CharacterName;
    public int Level;
    public int Rarity;
    public bool IsBoss;
    public bool IsPreset;
    public string RootPath;
    public string AnimPath;
    public bool HasShadow;
    public string PrefabPath;
    public string IconPath;
    public string PortraitPath;
    public string SoundPath;
    public string VoicePath;
    public int Price;
    public bool IsFlying;
    public bool IsRanged;
    public int Health;
    public int Attack;
    public int Defense;
    public int Speed;
    public float MoveSpeed;
    public string AttackSound;
    public string HitSound;
    public string DeathSound;
    public string SpawnSound;
    public float SoundVolume;
    public string AttackEffect;
    public string HitEffect;
    public string DeathEffect;
    public float EffectScale;
    public string SpecialEffect;
    public int ModelIndex;
    public float ModelScale;
    public float ShadowSize;
    public int AttackCount;
    public int[] HealthSteps;
    public int[] AttackSteps;
    public int[] RangeSteps;
    public int[] DefenseSteps;
    public float[] AttackIntervals;
    public float[] SpeedScales;
    public int[] CriticalSteps;
    public int[] AvoidSteps;
    public int[] RegenSteps;
    public int[] GoldSteps;
    public float[] ExtraScales;
    public static string[] HitBodyEffects = new string[]
		{
			"Effects/BeingHit_Body_PF",
			"Effects/BeingHit_Body_PF",
			"Effects/BeingHit_Body_PF",
			"Effects/BeingHit_Body_PF",
			"Effects/BeingHit_Body_PF"
		};
    public static string[] HitHeadEffects = new string[]
		{
			"Effects/BeingHit_Head_PF",
			"Effects/BeingHit_Head_PF",
			"Effects/BeingHit_Head_PF",
			"Effects/BeingHit_Head_PF",
			"Effects/BeingHit_Head_PF"
		};
    public bool IsActive;
    public int HitSlot;
    public CharacterConfig()
    {
      this.ModelIndex = -1;
      this.ModelScale = 1f;
      this.IsActive = true;
      this.ShadowSize = 0.5f;
      this.AttackCount = 1;
      this.HealthSteps = new int[]
			{
				2,
				2
      };
      this.AttackSteps = new int[]
			{
				1,
				1
      };
      this.RangeSteps = new int[]
			{
				20,
				20
      };
      this.DefenseSteps = new int[2];
      this.AttackIntervals = new float[]
			{
				1.5f,
				1.5f
      };
      this.SpeedScales = new float[]
			{
				1f,
				1f
      };
      this.CriticalSteps = new int[2];
      this.AvoidSteps = new int[2];
      this.RegenSteps = new int[2];
      this.GoldSteps = new int[2];
      this.ExtraScales = new float[2];
    }
  }
}
