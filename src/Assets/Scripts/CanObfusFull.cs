// Marks a class whose names the obfuscator may all rename.
public interface CanObfusFull
{
}
