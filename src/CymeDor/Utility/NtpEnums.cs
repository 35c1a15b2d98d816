/*
 * Enumerates the NTP header's leap indicator, stratum and mode fields, each backed by int so raw
 * header values cast directly.
 */
namespace CymeDor.Utility;

public enum _LeapIndicator : int
{
    NoWarning=0,
    LastMinute61=1,
    LastMinute59=2,
    Alarm=3
}

public enum _Stratum : int
{
    Unspecified =0,
    PrimaryReference = 1,
    SecondaryReference=2,
    Reserved=3
}

public enum _Mode : int
{
    SymmetricActive=1,
    SymmetricPassive=2,
    Client=3,
    Server=4,
    Broadcast=5,
    Unknown=6
}
