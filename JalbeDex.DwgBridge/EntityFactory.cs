/*
 * Defines one flat, mutable record that can carry a staged drawing object of any kind, plus the
 * attribute values attached to block references. A single struct holds the fields for every kind,
 * and Type tells which of them apply. Create fills the shared defaults, so fields that a given
 * kind does not use keep those values.
 */
namespace JalbeDex.DwgBridge;

/// <summary>
/// HasPlacement records whether the position, height, rotation and width fields were filled,
/// because every record carries them either way.
/// </summary>
internal sealed record NBlockAttribute(
    string Tag,
    string Value,
    bool HasPlacement,
    double X,
    double Y,
    double Height,
    double Rotation,
    double Width);

/// <summary>
/// Because this is a value type, copying an NEntity copies its scalar fields, but the array fields
/// of both copies still point to the same arrays, so changing an array element through one copy
/// shows in the other.
/// </summary>
internal struct NEntity
{
    public StagedType Type;
    public uint LayerIndex;
    public uint Color;
    public bool ByLayer;
    public bool LinetypeByLayer;
    public ushort Linetype;
    public double LinetypeScale;
    public int OwnerBlock;
    public string Handle;
    public ulong DrawOrder;
    public bool WipeoutVisible;

    /// <summary>
    /// General geometry slots shared across kinds; Create sets Height to 250 and both scales to 1,
    /// and leaves the rest at zero.
    /// </summary>
    public double Ax, Ay, Bx, By, Radius, Start, End, Height, Rotation, Width, ScaleX, ScaleY;
    public double DimX, DimY, DimRotation;
    public byte DimKind;
    public string DimStyle;
    public string DimTextOverride;
    public int DimPrecision;
    public double DimLinearScale, DimTextHeight, DimArrowSize;
    public string DimPrefix, DimSuffix;
    public double DimTextGap, DimExtensionOffset, DimExtensionOverrun, DimLineExtension, DimTextWidthFactor;
    public int DimLineAci, DimExtensionAci, DimTextAci;
    public uint DimSuppressFlags;
    public string DimTextFont, DimTextStyle, DimArrowBlock;
    public bool DimHasTextRotation;
    public double DimTextRotation;
    public double DimSourceScale;
    /// <summary>
    /// Create fills nine entries of -1, the same start value it gives the dimension ACI colours,
    /// DimPrecision, TargetBlock and DynamicRootBlock.
    /// </summary>
    public int[] DimSourceOptions;
    public bool Closed;
    public string Text;
    public int TargetBlock;
    public int DynamicRootBlock;
    public bool AttributeDefinition;
    public string AttributeTag;
    public NBlockAttribute[] Attributes;
    public (double X, double Y, double Z)[] Points;
    public NSpline Spline;
    public NCadSource Source;
    public string RequestedFont;
    public (double X, double Y)[][] Paths;

    /// <summary>
    /// Create starts the axes as unit X and unit Y (AxisXx and AxisYy are 1, the cross terms 0) and
    /// the grid as one column by one row.
    /// </summary>
    public double AxisXx, AxisXy, AxisYx, AxisYy;
    public int Columns, Rows;
    public double ColumnSpacing, RowSpacing;
    public bool ClipEnabled, ClipInverted;
    public (double X, double Y)[] ClipPoints;
    public string HatchName;
    public bool HatchSolid;
    public NHatchLine[] HatchLines;
    public double HatchPatternScale;
    public double HatchPatternAngle;
    public double ViewCenterX, ViewCenterY;
    public double ViewTargetX, ViewTargetY, ViewTargetZ;
    public double ViewDirectionX, ViewDirectionY, ViewDirectionZ;
    public double ViewHeight;
    public double ViewTwist;
    public bool ViewportOn;
    public uint ViewportId, ViewportFlags;
    public int ViewportStatus;
    public byte ViewportRenderMode;
    public double ViewSnapBaseX, ViewSnapBaseY;
    public double ViewSnapSpacingX, ViewSnapSpacingY;
    public double ViewGridSpacingX, ViewGridSpacingY;
    public string[] ViewportFrozenLayerHandles;
    public string ViewportClipBoundaryHandle;

    /// <summary>
    /// A null handle becomes an empty string, and Attributes, ClipPoints and the frozen-layer list
    /// start as empty arrays. Points, Paths, HatchLines, Spline, Source and RequestedFont stay at
    /// their default values. Color starts at 0xffffff with ByLayer true, and the view direction is
    /// +Z.
    /// </summary>
    public static NEntity Create(StagedType type, int ownerBlock, string handle) => new()
    {
        Type = type,
        LayerIndex = 0,
        Color = 0xffffff,
        ByLayer = true,
        LinetypeByLayer = true,
        LinetypeScale = 1,
        OwnerBlock = ownerBlock,
        Handle = handle ?? string.Empty,
        Height = 250,
        ScaleX = 1,
        ScaleY = 1,
        Text = string.Empty,
        DimKind = 1,
        DimStyle = "Standard",
        DimTextOverride = string.Empty,
        DimPrecision = -1,
        DimLinearScale = 1,
        DimTextHeight = 0,
        DimArrowSize = 0,
        DimPrefix = "",
        DimSuffix = "",
        DimTextWidthFactor = 1,
        DimLineAci = -1,
        DimExtensionAci = -1,
        DimTextAci = -1,
        DimTextFont = "",
        DimTextStyle = "",
        DimArrowBlock = "",
        DimSourceScale = 1,
        DimSourceOptions = [-1, -1, -1, -1, -1, -1, -1, -1, -1],
        TargetBlock = -1,
        DynamicRootBlock = -1,
        AttributeTag = string.Empty,
        Attributes = [],
        AxisXx = 1,
        AxisYy = 1,
        Columns = 1,
        Rows = 1,
        ViewportOn = true,
        ViewportStatus = 1,
        ViewDirectionZ = 1,
        ViewSnapSpacingX = 10,
        ViewSnapSpacingY = 10,
        ViewGridSpacingX = 10,
        ViewGridSpacingY = 10,
        ViewportFrozenLayerHandles = [],
        ViewportClipBoundaryHandle = string.Empty,
        ClipPoints = [],
        HatchName = string.Empty,
        HatchPatternScale = 1,
    };
}
