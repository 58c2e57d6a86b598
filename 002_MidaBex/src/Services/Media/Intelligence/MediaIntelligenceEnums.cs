namespace MidaBex.Services.Media.Intelligence;

public enum MediaClassification
{
    A_SafeAlreadyCanonical,
    B_SafeButNonCanonical,
    C_ConversionRecommended,
    D_ConversionExperimentRequired,
    E_UnsupportedOrSpecial,
}

public enum MediaOwnershipClass
{
    Unknown,
    SccSystem,
    GalbeTra,
}

public enum MediaPlaybackAssetPreference
{
    Original,
    Canonical,
}
