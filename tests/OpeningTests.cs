using UnityEngine;
using Xunit;

public class OpeningTests
{
	[Fact]
	public void SkipButtonLeavesTheOpeningForTheTownThroughLoading()
	{
		World.Start(0);
		Assert.Equal(0, Application.loadedLevel);
		World.Tap("SkipButton");
		Assert.Equal(4, Application.loadedLevel);
		Assert.True(UIScript.previousSceneIsTitle || StandIn.Find("Text of new slot 0") != null);
	}
}
