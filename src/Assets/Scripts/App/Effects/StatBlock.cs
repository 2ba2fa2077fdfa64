/*
 * One row of per-level stats. ApplyLevel multiplies base health, attack and defense by the
 * matching fields and adds StatCritical to base critical.
 */
namespace App.Effects
{
  public sealed class StatBlock : CanObfusFull
  {
    public int StatHealth;
    public int StatAttack;
    public int StatDefense;
    public int StatSpeed;
    public int StatCritical;
    public int StatAvoid;
    public int StatRegen;
    public int StatGold;
  }
}
