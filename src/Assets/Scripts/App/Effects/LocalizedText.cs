namespace App.Effects
{
  public sealed class LocalizedText : CanObfusFull
  {
    public string[] TextKeys = new string[15];
    public string[] TextValues = new string[15];
  }
}
