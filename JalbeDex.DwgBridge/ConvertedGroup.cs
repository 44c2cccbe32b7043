/*
 * Record pairing a group's handle with its block's index and name and its member handles.
 */
using System.Text.Json.Serialization;
namespace JalbeDex.DwgBridge;
internal sealed record ConvertedGroup(int BlockIndex, string BlockName, string GroupHandle, string[] MemberHandles);
