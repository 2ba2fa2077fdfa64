// Told of each character that a hit detector (CharBase's charge, a SimpleEffect thrown through) runs into.
public interface CharBaseGotHitNotifier
{
	void charBaseGotHit(CharBase charBase);
}
