namespace Ralberel.Update;

/// <summary>Update lifecycle phase.</summary>
public enum UpdatePhase { Disabled, Idle, Checking, Available, Downloading, Ready, Applying, Error }
