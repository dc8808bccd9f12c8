/*
 * Lists the dog's behaviour states, numbered zero to ten, with None as the default zero value.
 */
namespace BriraRen.K9Sentinel
{
    internal enum K9Mode
    {
        None = 0,
        Follow = 1,
        Stay = 2,
        Sit = 3,
        Down = 4,
        Entering = 5,
        Riding = 6,
        Exiting = 7,
        SearchArea = 8,
        SearchVehicle = 9,
        Apprehend = 10
    }
}
