// Marks a class whose methods the obfuscator may rename.
public interface CanObfusMethod
{
}
