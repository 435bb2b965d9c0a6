namespace ForgeEmote.Api;

public enum EmoteView { FirstPerson, ThirdPerson }

public enum EmoteMove { Free, Locked }

// One action as its definition file gives it; EmoteFile fills every field.
public sealed class EmoteDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public string Page { get; set; } = "";
    public int Slot { get; set; }
    public string Clip { get; set; } = "";
    public string? FirstPersonClip { get; set; }
    public string Body { get; set; } = "";
    public bool Loop { get; set; }
    public float FadeIn { get; set; }
    public float FadeOut { get; set; }
    public EmoteView View { get; set; }
    public EmoteMove Move { get; set; }
    public bool HideHeld { get; set; }
    public bool CancelOnHit { get; set; }
    public bool Crude { get; set; }
    public uint Comms { get; set; }
    public bool Ping { get; set; }
    public string? Sound { get; set; }
    public bool Pair { get; set; }
    public float PairHold { get; set; }

    // The pack folder the file's clip, sound and icon names are read from.
    public string Folder { get; set; } = "";
}
