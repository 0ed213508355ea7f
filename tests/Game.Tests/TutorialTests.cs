using UnityEngine;
using Xunit;

/// <summary>
/// The tutorial's switches (IgTutorialHacks) as the game's own input handlers read them.
/// </summary>
public class TutorialTests
{
	[Fact]
	public void TutorialStepBlocksCameraZoomUntilMissionLoadResetsSwitches()
	{
		using (new GameWorld())
		{
			IgCamera cam = CombatScene.Camera();
			IgCamera.Script(new IgCameraUserControl());
			Engine.Frame();
			// A tutorial step turns every block on, as Mini_Tutorial does; the wheel is then ignored.
			IgTutorialHacks.SetAll();
			cam.state.zoom = 0.5f;
			cam.OnScroll(0.01f);
			Assert.Equal(0.5f, cam.state.zoom);
			// Loading a mission clears the switches, and the same scroll zooms.
			IgTutorialHacks.ResetAll();
			cam.OnScroll(0.01f);
			Assert.True(cam.state.zoom < 0.5f);
		}
	}
}
