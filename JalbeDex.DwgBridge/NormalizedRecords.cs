/*
 * Declares immutable positional records that carry hatch pattern lines, splines, layers, blocks
 * and clip boundaries as plain numbers, strings and arrays, with no behaviour of their own.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.XData;
using ACadSharp.Entities;

namespace JalbeDex.DwgBridge;

/// <summary>
/// Generated record equality compares the Dashes array by reference, not by its contents.
/// </summary>
internal sealed record NHatchLine(double Angle, double BaseX, double BaseY, double OffsetX, double OffsetY, double[] Dashes);
internal sealed record NSpline(uint Degree, uint Flags, (double X, double Y)[] Controls, double[] Knots, double[] Weights);
internal sealed record NLayer(
	string Name,
	uint Color,
	byte Flags,
	string Linetype,
	short SourceAci = short.MinValue,
	byte SourceTrueColor = 0,
	short SourceLineweight = -3,
	byte SourceTransparency = 0,
	string SourcePlotStyleHandle = "");
/// <summary>
/// Callers who leave off the last two arguments get DynamicRootBlock -1 and Z 0.
/// </summary>
internal sealed record NBlock(string Name, double X, double Y, string Handle, bool Xref, bool Overlay, string XrefPath, int DynamicRootBlock = -1, double Z = 0.0);
internal sealed record NClipBoundary(bool Enabled, bool Inverted, (double X, double Y)[] Points);
