/*
 * Checks two singleton managers by stepping the engine loop directly: HippieTripManager's puff and
 * alcohol thresholds and their wear-off, and FlashbangManager's intensity rule. Both managers are
 * reused through Instance, so the trip test calls ResetTrip before it starts and again at its end.
 */
using UltraSlop;
using UnityEngine;
using Xunit;

namespace UltraSlop.Tests
{
    [Collection("Started plug-in")]
    public class ManagerTests
    {
        [Fact]
        public void Trip_PuffsInvertInputAndWearOff_AlcoholRefusesWhenFull()
        {
            HippieTripManager trip = HippieTripManager.Instance;
            trip.ResetTrip();
            // Three puffs invert the keyboard only. The fifth puff also inverts the mouse.
            for (int i = 0; i < 3; i++) trip.RegisterPuff();
            Assert.True(trip.IsKeyboardInverted);
            Assert.False(trip.IsMouseInverted);
            trip.RegisterPuff(); trip.RegisterPuff();
            Assert.True(trip.IsMouseInverted);

            for (int i = 0; i < 5; i++) trip.AddAlcoholSip(1f);
            Assert.False(trip.CanDrinkAlcohol);

            // At 60 steps a second this is 1500 steps, after which five puffs have dropped to
            // four.
            for (int i = 0; i < 60 * 25; i++) EngineLoop.Step(); // 25 s: one puff wears off, some alcohol too
            Assert.Equal(4, trip.PuffCount);
            Assert.False(trip.CanDrinkAlcohol);                   // full until the alcohol has worn off
            trip.ResetTrip();
            Assert.Equal(0f, trip.CurrentCameraRoll);
        }

        [Fact]
        public void Flash_KeepsTheStrongerAndFades()
        {
            FlashbangManager flash = FlashbangManager.Instance;
            // The weaker flash, started during the stronger one, leaves the intensity at 3. After
            // 240 steps it has faded to zero.
            flash.StartFlash(3f);
            flash.StartFlash(1f);
            Assert.Equal(3f, flash.Intensity);
            for (int i = 0; i < 60 * 4; i++) EngineLoop.Step();
            Assert.Equal(0f, flash.Intensity);
        }
    }
}
