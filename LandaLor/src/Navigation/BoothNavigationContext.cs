/*
 * Enumerations that name the app's places: its top-level environments, the event workspace
 * sections, the design sections and the experience screens from Welcome to ThankYou.
 */
namespace LandaLor.Navigation;

public enum AppEnvironment
{
    EventLibrary,
    EventWorkspace,
    GlobalSettings,
    LiveBooth
}

public enum EventWorkspaceSection
{
    Overview,
    Experience,
    Design,
    Capture,
    Output,
    Devices,
    Data
}

public enum DesignSectionKey
{
    Layout,
    Overlay,
    Background,
    Logo,
    Sticker,
    Template
}

public enum ExperienceScreenKey
{
    Welcome,
    ModeSelection,
    Capture,
    Review,
    Share,
    ThankYou
}
