/*
 * Tracks a group's size, how many members are still to spawn and when the next may arrive, and
 * holds night clearance while any remain.
 */
namespace NightsOfTerror;

internal sealed class Reinforcement {
    private float nextArrival;

    internal Reinforcement(int count) { Count = Remaining = count; }

    internal static int SizeFromQuota(int quota, int percent) {
        // Rounds up through the added 99, with long math against overflow; quota 5 at 50 percent
        // gives (250 + 99) / 100 = 3.
        return quota <= 0 ? 0 : (int)(((long)quota * percent + 99) / 100);
    }

    internal int Count { get; }
    internal int Remaining { get; private set; }

    internal bool IsDue(float scaledTime) => Remaining > 0 && scaledTime >= nextArrival;

    internal void Arrived(float scaledTime, bool rushed) {
        Remaining--;
        nextArrival = scaledTime + (rushed ? 0.075f : 1f);
    }
    internal int ForClearance(int living) => Remaining > 0 && living == 0 ? 1 : living;

    internal void Cancel() => Remaining = 0;
}
