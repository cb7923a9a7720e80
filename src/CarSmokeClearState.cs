/*
 * Wraps the hash set of car ids that clear-request handlers fill during each simulation step.
 */
using Unity.Collections;

public struct CarSmokeClearState
{
    public NativeHashSet<uint> Requests;

    public CarSmokeClearState(NativeHashSet<uint> requests)
    {
        Requests = requests;
    }
}
