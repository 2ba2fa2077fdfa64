/*
 * Definition record for one item: category, kind and size indexes, grade, source, prices, and a
 * single stat bonus given as StatIndex and StatValue. Occupation.Recalculate reads StatIndex and
 * StatValue for equipped items. ClassIndex picks the kind index for weapons and the size index for
 * every other category.
 */
namespace App.Effects
{
  public sealed class ItemData : CanObfusFull
  {

    public const int MaxItems = 300;
    public const int ShopSize = 15;
    /// <summary>
    /// Equals the nine entries of ItemKinds, whose first six names match the Kind* constants 0 to
    /// 5.
    /// </summary>
    public const int KindCount = 9;
    public const int KindShovel = 0;
    public const int KindKnife = 1;
    public const int KindMachete = 2;
    public const int KindPistol = 3;
    public const int KindRifle = 4;
    public const int KindBow = 5;


    public const int CategoryWeapon = 0;
    public const int CategoryHat = 1;
    public const int CategoryCloth = 2;
    public const int CategoryAcc = 3;
    public const int CategoryBev = 4;
    public const int Grade0 = 0;
    public const int Grade1 = 1;
    public const int Grade2 = 2;
    public const int Grade3 = 3;
    public const int Grade4 = 4;
    public const int Grade5 = 5;
    public const int Source0 = 0;
    public const int Source1 = 1;
    public const int Source2 = 2;
    public const int Source3 = 3;
    public const int Source4 = 4;
    public const int Source5 = 5;
    public const int Source6 = 6;
    public const int PriceMode0 = 0;
    public const int PriceMode1 = 1;
    public const int PriceMode2 = 2;
    public const int PriceMode3 = 3;
    /// <summary>
    /// Percent stats are divided by this value. An AtkSpeed StatValue of 20 cuts the attack
    /// interval by 20 percent, and an HPRegen StatValue of 5 adds 0.05 to the regen rate.
    /// </summary>
    public const int PercentBase = 100;


    /// <summary>
    /// Stat codes index the eleven-entry StatNames table. Occupation.Recalculate applies only
    /// Attack, Defense, AtkSpeed, Critical, HealingRc and HPRegen; the other codes have no effect
    /// there.
    /// </summary>
    public const int StatAttack = 0;
    public const int StatDefense = 1;
    public const int StatAtkSpeed = 2;
    public const int StatCritical = 3;
    public const int StatCooldownRd = 4;
    public const int StatCooldownRs = 5;
    public const int StatGold = 6;
    public const int StatXP = 7;
    public const int StatHealingRc = 8;
    public const int StatHPRegen = 9;
    public const int StatHeal = 10;
    public static string[] ItemCategories = new string[]
		{
			"Weapon",
			"Hat",
			"Cloth",
			"Acc",
			"Bev"
		};
    public static string[] ItemKinds = new string[]
		{
			"Shovel",
			"Knife",
			"Machete",
			"Pistol",
			"Rifle",
			"Bow",
			"Light",
			"Medium",
			"Thick"
		};
    /// <summary>
    /// Three size names, used alongside SizeIndex for non-weapon categories.
    /// </summary>
    public static string[] ItemSizes = new string[]
		{
			"Light",
			"Medium",
			"Thick"
		};
    /// <summary>
    /// Codes that index the two-entry TargetGroups table through TargetGroupIndex.
    /// </summary>
    public const int TargetSelf = 0;
    public const int TargetParty = 1;
    public int ItemId;
    public string ItemName;
    public int CategoryIndex;
    public int KindIndex;
    public int SizeIndex;
    public string IconName;
    public int Price;
    public int SellPrice;
    public int RequiredLevel;
    public int Grade;
    public int Source;
    public int PriceMode;
    public static string[] StatNames = new string[]
		{
			"Attack",
			"Defense",
			"AtkSpeed",
			"Critical",
			"CooldownRd",
			"CooldownRs",
			"Gold",
			"XP",
			"HealingRc",
			"HPRegen",
			"Heal"
		};
    public int StatIndex;
    public float StatValue;
    public static string[] TargetGroups = new string[]
		{
			"Self",
			"Party"
		};
    public int TargetGroupIndex;
    public string Description;
    public int SortOrder;
    public int IconIndex;
    public int TextureIndex;
    public int WeaponSkinIndex;
    public int UpgradeId;
    public int UpgradeCost;

    /// <summary>
    /// Returns the category index, one of the Category* codes.
    /// </summary>
    public int ItemType
    {
      get { return this.CategoryIndex; }
    }

    /// <summary>
    /// Example: a weapon with KindIndex 4 gives 4, and a cloth item with SizeIndex 2 gives 2
    /// whatever its KindIndex.
    /// </summary>
    public int ClassIndex
    {
      get { return this.CategoryIndex == ItemData.CategoryWeapon ? this.KindIndex : this.SizeIndex; }
    }
  }
}
