// Marks a class whose members the obfuscator may rename.
public interface CanObfusContent
{
}
