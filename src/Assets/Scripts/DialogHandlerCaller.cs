namespace App.Effects{
	// What a CharacterView calls on the one who shows its dialog frame (BattleDirector).
	public interface DialogHandlerCaller {
		void dialogStarted(bool useUpperDialog);
		void dialogEnded();
		void dialogCommand(string[] param);
	}
}
