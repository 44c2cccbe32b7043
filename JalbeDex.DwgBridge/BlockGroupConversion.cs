/*
 * Turns drawing GROUP objects whose members are all top-level model-space entities into BLOCK
 * definitions, then checks and completes that conversion against the staged entity segments.
 * GroupBlockPlanner.Build reads group membership through CadAccess lookups of several alternative
 * member names. It keeps groups whose members are unique, supported root entities that belong to
 * no other kept group, registers a new block for each, and records which block owns each member in
 * a GroupBlockPlan. Staging must then write each member with that block index as owner.
 * VerifyMembers reads the segments back to confirm this and collect draw orders, and AppendInserts
 * writes one INSERT per block, so VerifyMembers has to run first for the inserts to get a draw
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace JalbeDex.DwgBridge;

internal static class GroupBlockPlanner
{
    /// <summary>
    /// Works in passes: collect every handle in any group, map those handles to model-space
    /// entities not also found in a block definition, screen each group into a Candidate, then drop
    /// candidates that share a member. Only the survivors add blocks to output.Blocks and entries
    /// to the plan. Each rejection emits a warning and leaves the members as ordinary root
    /// geometry. A missing group collection, no groups or no member handles returns an empty plan.
    /// </summary>
    internal static GroupBlockPlan Build(object document, object modelSpace, IReadOnlyList<object> definitionObjects,
        NormalizedDocument output, ulong requestId)
    {
        var plan = new GroupBlockPlan();
        var groups = CadAccess.TryGet(document, "Groups") ?? CadAccess.TryGet(document, "GroupCollection");
        if (groups is null) return plan;
        var liveGroups = CadAccess.Enumerate(groups).ToList();
        if (liveGroups.Count == 0) return plan;
        // Handles compare case-insensitively throughout, and an empty handle or "0" counts as no
        // handle and is never collected.
        var liveMemberHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var liveGroup in liveGroups)
        {
            var live = CadAccess.TryGet(liveGroup, "Value") ?? liveGroup;
            foreach (var liveMember in CadAccess.Enumerate(CadAccess.TryGet(live, "Entities") ??
                     CadAccess.TryGet(live, "Members") ?? CadAccess.TryGet(live, "Objects")))
            {
                var handle = CadAccess.String(CadAccess.TryGet(CadAccess.TryGet(liveMember, "Entity") ??
                    CadAccess.TryGet(liveMember, "Value") ?? liveMember, "Handle")).Trim();
                if (handle.Length > 0 && handle != "0") liveMemberHandles.Add(handle);
            }
        }

        if (liveMemberHandles.Count == 0) return plan;
        var rootByHandle = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Members found inside any block definition are marked here so later checks can refuse
        // groups that reach into definitions.
        var defined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object definitionObject in definitionObjects)
            foreach (object definitionEntity in CadAccess.Enumerate(CadAccess.TryGet(definitionObject, "Entities")))
            {
                var handle = CadAccess.String(CadAccess.TryGet(definitionEntity, "Handle")).Trim();
                if (liveMemberHandles.Contains(handle)) defined.Add(handle);
            }
        foreach (object rootEntity in CadAccess.Enumerate(CadAccess.TryGet(modelSpace, "Entities")))
        {
            var handle = CadAccess.String(CadAccess.TryGet(rootEntity, "Handle")).Trim();
            // TryAdd keeps the first model-space entity when a handle appears twice, and
            // definition-owned handles are kept out of the map.
            if (liveMemberHandles.Contains(handle) && !defined.Contains(handle)) rootByHandle.TryAdd(handle, rootEntity);
        }

        var candidates = new List<Candidate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var anonymous = 0;
        foreach (var liveGroup in liveGroups)
        {
            var live = CadAccess.TryGet(liveGroup, "Value") ?? liveGroup;
            var handle = CadAccess.String(CadAccess.TryGet(live, "Handle")).Trim();
            // The counter advances for every group, not only unnamed ones, so the third group with
            // no handle becomes UNNAMED000002.
            if (handle.Length == 0 || handle == "0") handle = "UNNAMED" + anonymous.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
            anonymous++;
            // When a group handle repeats, the later group is skipped silently, with no warning.
            if (!seen.Add(handle)) continue;
            var name = CadAccess.String(CadAccess.TryGet(live, "Name") ?? CadAccess.TryGet(liveGroup, "Key")).Trim();
            var memberValue = CadAccess.TryGet(live, "Entities") ??
                CadAccess.TryGet(live, "Members") ?? CadAccess.TryGet(live, "Objects");
            if (memberValue is null)
            {
                Diagnostics.Warn(requestId, "group_members_missing",
                    $"GROUP {handle}: decoder did not expose members; not converted");
                continue;
            }
            var members = new List<string>();
            var invalid = false;
            foreach (var member in CadAccess.Enumerate(memberValue))
            {
                var memberHandle = CadAccess.String(CadAccess.TryGet(CadAccess.TryGet(member, "Entity") ??
                    CadAccess.TryGet(member, "Value") ?? member, "Handle")).Trim();
                // A single blank or "0" member handle invalidates the whole group.
                if (memberHandle.Length == 0 || memberHandle == "0") { invalid = true; break; }
                members.Add(memberHandle);
            }
            // Duplicate members, compared case-insensitively, also reject the group, so a group
            // that lists A twice is not converted.
            if (invalid || members.Count == 0 || members.Count != members.Distinct(StringComparer.OrdinalIgnoreCase).Count())
            {
                Diagnostics.Warn(requestId, "group_invalid_members",
                    $"GROUP {handle}: empty, ambiguous or invalid membership; not converted");
                continue;
            }
            // Every member must be a model-space root in rootByHandle and pass the
            // EntityNormalizer checks. Because ContainsKey is tested before rootByHandle is
            // indexed, short-circuiting avoids a missing-key lookup.
            if (members.Any(h => defined.Contains(h) || !rootByHandle.ContainsKey(h) ||
                EntityNormalizer.IsInsertAttribute(rootByHandle[h]) ||
                EntityNormalizer.IsSpatialClipMetadata(rootByHandle[h]) ||
                EntityNormalizer.CanonicalKind(rootByHandle[h]) == StagedType.Unknown))
            {
                Diagnostics.Warn(requestId, "group_nonroot_member",
                    $"GROUP {handle}: unresolved, unsupported or definition-owned member; not converted");
                continue;
            }
            candidates.Add(new Candidate(handle, name, members.ToArray()));
        }

        var membershipCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Counts how many candidates list each handle, including candidates that the overlap check
        // will reject.
        foreach (var candidate in candidates) foreach (var handle in candidate.Members) membershipCount[handle] =
            membershipCount.GetValueOrDefault(handle) + 1;
        // Seeded with the existing block names so a converted group never reuses one.
        var nameSet = new HashSet<string>(output.Blocks.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            // Overlap rejects every group involved: if group 20 holds A,B and group 21 holds B,C,
            // then B counts 2 and neither group is converted.
            if (candidate.Members.Any(handle => membershipCount[handle] != 1))
            {
                Diagnostics.Warn(requestId, "group_overlap",
                    $"GROUP {candidate.Handle}: overlapping GROUP memberships; preserved as original root geometry");
                continue;
            }
            var baseName = NormalizeName(candidate.Name, candidate.Handle);
            var finalName = baseName;
            // Suffixes start at _001 and count up until the name is unused, so a second "Walls"
            // becomes "Walls_001" and a third "Walls_002".
            for (var suffix = 1; !nameSet.Add(finalName); suffix++)
                finalName = baseName[..Math.Min(baseName.Length, 220)] + "_" + suffix.ToString("D3");
            // The new block's position in output.Blocks becomes its index, and the plan's owner
            // entries refer to that index.
            var blockIndex = output.Blocks.Count;
            output.Blocks.Add(new NBlock(finalName, 0, 0, "GROUP_DEF_" + candidate.Handle, false, false, string.Empty, -1, 0));
            // Owners.Add throws on a repeated key, which the single-membership check above
            // prevents.
            foreach (var handle in candidate.Members) plan.Owners.Add(handle, blockIndex);
            plan.Converted.Add(new ConvertedGroup(blockIndex, finalName, candidate.Handle, candidate.Members));
            Diagnostics.Info(requestId, "group_to_block",
                $"GROUP {candidate.Handle} -> BLOCK {finalName} members={candidate.Members.Length}");
        }
        return plan;
    }



    /// <summary>
    /// Falls back to GROUP_ plus the handle when the name is blank, starts with "*", or is empty
    /// after trimming. Otherwise it keeps at most 200 characters and replaces control characters
    /// and the listed punctuation with underscores, so "A/B" becomes "A_B".
    /// </summary>
    private static string NormalizeName(string original, string handle)
    {
        var clean = new string((string.IsNullOrWhiteSpace(original) || original.StartsWith("*", StringComparison.Ordinal)
            ? "GROUP_" + handle
            : original).Take(200)
            .Select(ch => ch < (char)0x20 || "<>/\\:;?*|,=`".Contains(ch) || ch == '"' ? '_' : ch).ToArray()).Trim();
        return clean.Length == 0 ? "GROUP_" + handle : clean;
    }

    /// <summary>
    /// Runs Build on small demo objects whose property names match the lookups and checks naming,
    /// ownership and overlap rejection. It then writes a three-record segment and checks that
    /// VerifyMembers accepts it and AppendInserts adds one insert per group. Any mismatch throws
    /// InvalidDataException.
    /// </summary>
    internal static void SelfTest()
    {
        var a = new Line { Handle = "A" };
        var b = new Line { Handle = "B" };
        var c = new Line { Handle = "C" };
        var model = new DemoModel { Entities = new object[] { a, b, c } };
        var doc = new DemoDoc
        {
            Groups = new object[]
            {
                new DemoGroup { Handle = "10", Name = "Walls", Entities = new object[] { a, b } },
                new DemoGroup { Handle = "11", Entities = new object[] { c } },
            },
        };
        var output = new NormalizedDocument();
        var plan = Build(doc, model, Array.Empty<object>(), output, 1);
        // Group 11 has no name, so it expects the GROUP_11 fallback, and C, its only member, is
        // owned by block 1.
        if (plan.Converted.Count != 2 || plan.Owners["A"] != 0 || plan.Owners["B"] != 0 || plan.Owners["C"] != 1 ||
            output.Blocks[0].Name != "Walls" || output.Blocks[1].Name != "GROUP_11") throw new InvalidDataException("GROUP to BLOCK conversion contract failed");

        var overlapDoc = new DemoDoc
        {
            Groups = new object[] { new DemoGroup { Handle = "20", Entities = new object[] { a, b } }, new DemoGroup { Handle = "21", Entities = new object[] { b, c } } },
        };
        var overlapPlan = Build(overlapDoc, model, Array.Empty<object>(), new NormalizedDocument(), 2);
        // B belongs to both groups, so neither group may be converted or recorded.
        if (overlapPlan.Converted.Count != 0 || overlapPlan.Owners.Count != 0) throw new InvalidDataException("overlapping GROUP incorrectly converted");
        var segmentDir = Path.Combine(Path.GetTempPath(), "jalbedex-group-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(segmentDir);
        try
        {
            // Pointing SegmentDirectory at the temporary directory makes AppendInserts write its
            // file there, so the finally block deletes that file too.
            output.SegmentDirectory = segmentDir;
            var segmentPath = Path.Combine(segmentDir, "worker-000.seg");
            using (var segment = File.Create(segmentPath))
            using (var writer = new BinaryWriter(segment, System.Text.Encoding.UTF8, true))
            {
                var candidate = 0;
                foreach (var (handle, ownerBlock) in new[] { ("A", 0), ("B", 0), ("C", 1) })
                {
                    // The owners here match the first plan, with A and B in block 0 and C in block
                    // 1, as VerifyMembers requires.
                    var entity = NEntity.Create(StagedType.Line, ownerBlock, handle);
                    entity.Ax = candidate;
                    entity.Bx = candidate + 1;
                    StagingWriter.WriteSegmentRecord(writer, segment, candidate++, entity);
                }
            }
            output.Segments.Add(new WorkerSegment(0, segmentPath, 3));
            output.CandidateEntities = 3;
            output.EntityCount = 3;
            plan.VerifyMembers(output);
            plan.AppendInserts(output);
            // Three staged records plus two inserts give 5 entities, and the insert file becomes a
            // second segment.
            if (output.EntityCount != 5 || output.CandidateEntities != 5 || output.Segments.Count != 2 || output.Blocks.Count != 2)
                throw new InvalidDataException("GROUP INSERT emission failed");
        }
        finally { try { Directory.Delete(segmentDir, true); } catch {} }
        Console.WriteLine("GROUP->BLOCK naming/ownership/overlap/staging selftest PASS");
    }

    sealed class Line { public string Handle { get; init; } = ""; }
    /// <summary>
    /// A group that passed per-group screening, with its validated member handles.
    /// </summary>
    sealed record Candidate(string Handle, string Name, string[] Members);
    sealed class DemoModel { public object[] Entities { get; init; } = Array.Empty<object>(); }
    sealed class DemoGroup { public string Handle { get; init; } = ""; public string Name { get; init; } = ""; public object[] Entities { get; init; } = Array.Empty<object>(); }
    sealed class DemoDoc { public object[] Groups { get; init; } = Array.Empty<object>(); }
}

/// <summary>
/// Plan for converting GROUP members into BLOCK definitions. Verifies that every member appears exactly once
/// with its expected owner in the staged worker segments, then appends one INSERT per converted group.
/// </summary>
internal sealed class GroupBlockPlan
{
    /// <summary>
    /// Maps each member handle to the index of the block it was converted into. VerifyMembers uses
    /// it both as the expected owner and as the list of members to find.
    /// </summary>
    internal readonly Dictionary<string, int> Owners = new(StringComparer.OrdinalIgnoreCase);
    internal readonly List<ConvertedGroup> Converted = new();
    /// <summary>
    /// Maps each block index to the smallest positive draw order seen among its members, filled in
    /// by VerifyMembers.
    /// </summary>
    readonly Dictionary<int, ulong> paintOrders = new();

    /// <summary>
    /// Scans every staged record: a member must appear exactly once and carry its block index as
    /// owner, and any member never seen fails the whole conversion. Does nothing when no group was
    /// converted.
    /// </summary>
    internal void VerifyMembers(NormalizedDocument output)
    {
        if (Converted.Count == 0) return;
        var remaining = new HashSet<string>(Owners.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var segment in output.Segments)
        {
            using var stream = File.OpenRead(segment.Path);
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            // Each record is an Int32, a UInt32 length of the rest, 20 skipped bytes, an Int32
            // owner, a UInt32 handle length, the handle bytes and a UInt64 draw order. The minimum
            // of 28 covers the fixed fields before the handle.
            while (stream.Position < stream.Length)
            {
                if (stream.Length - stream.Position < 8) throw new InvalidDataException("truncated DWG worker segment");
                reader.ReadInt32();
                var length = reader.ReadUInt32();
                var end = stream.Position + length;
                if (length < 28 || end > stream.Length) throw new InvalidDataException("invalid DWG worker segment length");
                stream.Position += 20;
                var owner = reader.ReadInt32();
                var handleLength = reader.ReadUInt32();
                if (handleLength > 2048 || stream.Position + handleLength > end) throw new InvalidDataException("invalid DWG worker segment handle");
                var handle = CadUnicodeBoundary.Decode(reader.ReadBytes((int)handleLength));
                var drawOrder = reader.ReadUInt64();
                if (Owners.TryGetValue(handle, out var expected))
                {
                    // Zero draw orders are ignored, so a block whose members have 7 and 3 gets 3.
                    if (drawOrder > 0) paintOrders[expected] = paintOrders.TryGetValue(expected, out var current)
                        ? Math.Min(current, drawOrder) : drawOrder;
                    // Remove returns false when the handle was already seen, so a duplicated
                    // member throws as well.
                    if (owner != expected || !remaining.Remove(handle))
                        throw new InvalidDataException("GROUP member ownership mismatch or duplicate: " + handle);
                }
                // Seeking to the computed end skips any bytes that follow the draw order.
                stream.Position = end;
            }
        }
        if (remaining.Count != 0)
            throw new InvalidDataException("GROUP normalization omitted " + remaining.Count +
                " members, for example " + remaining.First() + "; refusing a partial BLOCK tree");
    }

    /// <summary>
    /// Writes one INSERT per converted group into a new segment file, targeting its block with
    /// owner -1, and adds the same count to both entity totals. If VerifyMembers has not run,
    /// DrawOrder stays 0.
    /// </summary>
    internal void AppendInserts(NormalizedDocument output)
    {
        if (Converted.Count == 0) return;
        // This check runs before anything is written, so with CandidateEntities at int.MaxValue -
        // 1 and two groups it throws rather than wrapping.
        if (output.CandidateEntities > int.MaxValue - Converted.Count || output.EntityCount > int.MaxValue - Converted.Count)
            throw new InvalidDataException("GROUP INSERT count overflow");
        if (string.IsNullOrEmpty(output.SegmentDirectory))
        {
            output.SegmentDirectory = Path.Combine(Path.GetTempPath(), "JalbeDex.DwgBridge", "groups-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(output.SegmentDirectory);
        }
        var path = Path.Combine(output.SegmentDirectory, "converted-groups.seg");
        // CreateNew throws if converted-groups.seg already exists, so a second call on the same
        // directory fails instead of overwriting.
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
        {
            // Insert candidate numbers continue after the existing ones, so with 3 candidates the
            // two inserts get 3 and 4.
            var candidate = output.CandidateEntities;
            foreach (var group in Converted)
            {
                var entity = NEntity.Create(StagedType.Insert, -1, "GROUP_INSERT_" + group.GroupHandle);
                entity.TargetBlock = group.BlockIndex;
                entity.DrawOrder = paintOrders.GetValueOrDefault(group.BlockIndex);
                StagingWriter.WriteSegmentRecord(writer, stream, candidate++, entity);
            }
        }
        output.Segments.Add(new WorkerSegment(int.MaxValue, path, Converted.Count));
        output.CandidateEntities += Converted.Count;
        output.EntityCount += Converted.Count;
    }
}
