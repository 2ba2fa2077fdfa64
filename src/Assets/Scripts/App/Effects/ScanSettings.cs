/*
 * Per-wave scan parameters with defaults of range 1, interval 0.2 and limit 3. EnemyIds is not
 * allocated here, and BattleSlot holds up to 16 of these as Waves.
 */
namespace App.Effects
{
  public sealed class ScanSettings : CanObfusFull
  {
    public float ScanRange = 1f;
    public float ScanInterval = 0.2f;
    public const int MaxIndices = 16;
    public int ScanLimit = 3;
    public int[] EnemyIds;
    public bool IsScanning;
  }
}
