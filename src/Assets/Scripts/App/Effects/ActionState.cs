namespace App.Effects
{
  public sealed class ActionState : CanObfusFull
  {
    public const int MaxStates = 3;
    public int StateIndex;
    public int StateTimer;
    public int StateStep;
    public int StateFlags;
    public int StateCount;
    public int[] StateValues;
    public int StateTarget;
    public float StateRatio;
    public int StateLevel;
    public string StateLabel;
    public string StateTag;

    public ActionState()
    {
    }
  }
}
