/*
 * Enumerations shared by the model layer. Each one reserves Empty = 0, so a field left at its
 * default reads as Empty rather than as a real choice. Casts and stored numbers depend on the
 * integer values, not on member order.
 */
namespace obdaLor.Model.Common.Enums
{

    public enum ContentOrigin
    {
        Empty = 0,
        Local = 1,
        Network = 2
    }


    /// <summary>
    /// The numbers here do not line up with PriceRegion: casting DatabasePriceRegion.Atl (3) to
    /// PriceRegion gives Fpq, so converting between the two has to go by name or by an explicit
    /// map.
    /// </summary>
    public enum DatabasePriceRegion
    {
        Empty = 0,
        Ont = 1,
        Que = 2,
        Atl = 3,
        Ms = 4,
        Ab = 5,
        Bc = 6
    }

    [System.Serializable]
    public enum Language
    {
        Empty = 0,
        English = 1,
        French = 2
    }

    public enum PriceRegion
    {
        Empty = 0,
        Ont = 1,
        Epq = 2,
        Fpq = 3,
        Atl = 4,
        Ms = 5,
        Ab = 6,
        Bc = 7,
        USA = 8,
        Regional = 9,
        Swe = 10,
        SE = 11,
        DK = 12,
        New_England = 13,
        Middle_Atlantic = 14,
        South_Atlantic = 15,
        East_South_Central = 16,
        North_Central = 17,
        West_South_Central = 18,
        Mountain_Pacific = 19,
        GreaterIreland = 20
    }
    public enum Service
    {
        Empty = 0,
        Redbook = 1,
        Goldbook = 2,
        Bluebook = 3,
        Silverbook = 4,
        Yellowbook = 5,
        Greenbook = 6,
        EPIS = 7,
        DGA = 8,
        CET = 9,
        GitPictures = 10,
        Supplements = 11,
        expertPriser = 12,
        Byggtjanst = 13,
        Rotr = 14,
        isbn = 15,
        e_Bogligning = 16,
        e_NielsensForum = 17
    }

    /// <summary>
    /// Not marked [Flags], so one value holds one state; OR-ing ConnectedToInternet (1) with
    /// NotConnectedToInternet (2) gives 3, which reads as LoginServiceAvailable.
    /// </summary>
    public enum ServiceConnection
    {
        Empty = 0,
        ConnectedToInternet = 1,
        NotConnectedToInternet = 2,
        LoginServiceAvailable = 3,
        LoginServiceUnavailable = 4,
        LoginServiceConnectionError = 5
    }

    public enum ServiceSource
    {
        Empty = 0,
        Local = 1,
        Remote = 2
    }

    public enum UpdateNotification
    {
        Empty = 0,
        Auto = 1,
        Manual = 2
    }
}
