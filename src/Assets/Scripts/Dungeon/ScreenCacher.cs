namespace App.Effects
{
	// BattleDirector keeps a field of this type (scCache) that nothing sets or reads: no member is asked of it.
	public sealed class ScreenCacher
	{
	}
}
