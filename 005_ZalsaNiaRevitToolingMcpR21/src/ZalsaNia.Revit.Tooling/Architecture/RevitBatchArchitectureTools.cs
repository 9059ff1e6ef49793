/*
 * Exposes three batch tools that create Revit grids, levels and rooms, each returned as a
 * `RevitToolDefinition` with a JSON parameter schema and an async invoker. Each invoker
 * deserializes its arguments, validates them before touching the model, then runs a synchronous
 * creation method through `RevitTransactionRunner` and serializes the typed result. The creation
 * methods first read the names or numbers already in the document into case-insensitive sets, then
 * create elements one by one while checking against those sets. Grids resolve name collisions by
 * adding numeric suffixes, whereas duplicate level names or room numbers abort the whole call with
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Schemas;
using ZalsaNia.Revit.Tooling.Transactions;

namespace ZalsaNia.Revit.Tooling.Architecture
{
    /// <summary>
    /// Atomic batch architecture tools.
    /// </summary>
    public static class RevitBatchArchitectureTools
    {
        /// <summary>
        /// Upper bound shared by the grid counts per axis, the level list length and the room list
        /// length. It is also the schema maximum for every `IntegerProperty`.
        /// </summary>
        private const int MaximumBatchSize = 500;

        /// <summary>
        /// Creates a complete rectangular grid system in one Revit transaction.
        /// </summary>
        public static RevitToolDefinition CreateGridSystem(IReadOnlyDictionary<string, string> capabilities)
        {
            // Counts are bounded to 1..500 in the schema, and the labels and naming styles are
            // required. The start positions and elevation are optional, so omitted values stay at
            // the argument class's numeric default of 0.
            var parameters = RevitToolSchemas.FromParameters(
                IntegerProperty("xCount", "Number of vertical grid lines (1-500)."),
                NumberProperty("xSpacingFeet", "Spacing between vertical grid lines in feet."),
                StringProperty("xStartLabel", "First vertical grid label.", true),
                EnumProperty("xNamingStyle", "Vertical label style.", new[] { "alphabetic", "numeric" }, true),
                IntegerProperty("yCount", "Number of horizontal grid lines (1-500)."),
                NumberProperty("ySpacingFeet", "Spacing between horizontal grid lines in feet."),
                StringProperty("yStartLabel", "First horizontal grid label.", true),
                EnumProperty("yNamingStyle", "Horizontal label style.", new[] { "alphabetic", "numeric" }, true),
                NumberProperty("xExtentMinFeet", "Minimum X extent in feet."),
                NumberProperty("xExtentMaxFeet", "Maximum X extent in feet."),
                NumberProperty("yExtentMinFeet", "Minimum Y extent in feet."),
                NumberProperty("yExtentMaxFeet", "Maximum Y extent in feet."),
                NumberProperty("xStartPositionFeet", "Position of the first vertical grid in feet.", false),
                NumberProperty("yStartPositionFeet", "Position of the first horizontal grid in feet.", false),
                NumberProperty("elevationFeet", "Grid line elevation in feet. Default 0.", false));

            return new RevitToolDefinition(
                "create_grid_system",
                "Create a rectangular X/Y grid system in one transaction. Coordinates and spacing use Revit internal feet; duplicate grid names are deterministically suffixed.",
                parameters,
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeCreateGridSystemAsync);
        }

        /// <summary>
        /// Creates multiple levels and their optional associated plan views atomically.
        /// </summary>
        public static RevitToolDefinition CreateLevels(IReadOnlyDictionary<string, string> capabilities)
        {
            // The single required `levels` property is an array whose items follow
            // `LevelRequestSchema`.
            var parameters = RevitToolSchemas.FromParameters(new RevitToolSchemas.SchemaProperty(
                "levels",
                RevitToolSchemas.ArrayOf(LevelRequestSchema()),
                Required: true));

            return new RevitToolDefinition(
                "create_levels",
                "Create multiple named levels atomically, optionally creating floor and ceiling plan views. Elevations use Revit internal feet.",
                parameters,
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeCreateLevelsAsync);
        }

        /// <summary>
        /// Creates multiple rooms on existing levels atomically.
        /// </summary>
        public static RevitToolDefinition CreateRooms(IReadOnlyDictionary<string, string> capabilities)
        {
            // The single required `rooms` property is an array whose items follow
            // `RoomRequestSchema`.
            var parameters = RevitToolSchemas.FromParameters(new RevitToolSchemas.SchemaProperty(
                "rooms",
                RevitToolSchemas.ArrayOf(RoomRequestSchema()),
                Required: true));

            return new RevitToolDefinition(
                "create_rooms",
                "Create multiple rooms atomically at enclosed XY points. Resolve each existing level by id or exact name. Coordinates and offsets use Revit internal feet.",
                parameters,
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeCreateRoomsAsync);
        }

        /// <summary>
        /// Validation runs before the try block, so bad arguments throw without opening a
        /// transaction and without the error log below. The creation lambda captures the already
        /// validated arguments.
        /// </summary>
        private static async Task<string> InvokeCreateGridSystemAsync(RevitToolInvocationContext context)
        {
            var arguments = RevitToolJson.ReadArguments<GridSystemArguments>(context.ToolName, context.ArgumentsJson, context.Log);
            ValidateGridArguments(arguments);

            try
            {
                // The first delegate does the model work on the document supplied by the runner.
                // The second delegate gives the runner the created count to read from the result.
                var result = await RevitTransactionRunner.RunAsync(
                    context.Executor,
                    context.Log,
                    context.ToolName,
                    "ELTENO MCP: Create grid system",
                    document => CreateGridSystem(document, arguments),
                    value => value.CreatedCount,
                    context.CancellationToken).ConfigureAwait(false);
                return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
            }
            catch (Exception ex)
            {
                // Failures inside the transaction are logged with the tool name, then rethrown
                // with `throw;` so the caller sees the original exception and stack.
                context.Log.Error("[Tool." + context.ToolName + "] Grid system creation failed.", ex);
                throw;
            }
        }

        private static async Task<string> InvokeCreateLevelsAsync(RevitToolInvocationContext context)
        {
            var arguments = RevitToolJson.ReadArguments<CreateLevelsArguments>(context.ToolName, context.ArgumentsJson, context.Log);
            ValidateLevelRequests(arguments.Levels);

            try
            {
                var result = await RevitTransactionRunner.RunAsync(
                    context.Executor,
                    context.Log,
                    context.ToolName,
                    "ELTENO MCP: Create levels",
                    document => CreateLevels(document, arguments.Levels),
                    value => value.CreatedCount,
                    context.CancellationToken).ConfigureAwait(false);
                // Warnings come only from missing floor or ceiling plan view types. Because they
                // are collected in a set, this count is the number of distinct kinds of skipped
                // view, at most two, not the number of skipped views.
                if (result.Warnings.Count > 0)
                {
                    context.Log.Warn(string.Format(CultureInfo.InvariantCulture,
                        "[Tool.{0}] Optional views skipped; count={1}.",
                        context.ToolName,
                        result.Warnings.Count));
                }

                return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
            }
            catch (Exception ex)
            {
                context.Log.Error("[Tool." + context.ToolName + "] Batch level creation failed.", ex);
                throw;
            }
        }

        private static async Task<string> InvokeCreateRoomsAsync(RevitToolInvocationContext context)
        {
            var arguments = RevitToolJson.ReadArguments<CreateRoomsArguments>(context.ToolName, context.ArgumentsJson, context.Log);
            // Only list size and the level reference of each room are checked here. Room number
            // conflicts are checked later against the document inside `CreateRooms`.
            ValidateRoomRequests(arguments.Rooms);

            try
            {
                var result = await RevitTransactionRunner.RunAsync(
                    context.Executor,
                    context.Log,
                    context.ToolName,
                    "ELTENO MCP: Create rooms",
                    document => CreateRooms(document, arguments.Rooms),
                    value => value.CreatedCount,
                    context.CancellationToken).ConfigureAwait(false);
                return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
            }
            catch (Exception ex)
            {
                context.Log.Error("[Tool." + context.ToolName + "] Batch room creation failed.", ex);
                throw;
            }
        }

        private static RevitGridSystemResult CreateGridSystem(Document document, GridSystemArguments arguments)
        {
            // The set holds every grid name already in the model, compared case-insensitively, so
            // a requested "a" collides with an existing "A". It is then shared by both loops so
            // new names also block later ones.
            var existingNames = new HashSet<string>(
                new FilteredElementCollector(document).OfClass(typeof(Grid)).Cast<Grid>().Select(grid => grid.Name),
                StringComparer.OrdinalIgnoreCase);
            var results = new List<RevitGridSystemLineResult>(arguments.XCount + arguments.YCount);

            for (var index = 0; index < arguments.XCount; index++)
            {
                // Vertical grid positions advance from the start position by whole spacings. For
                // example, start 10 and spacing 30 place index 2 at x = 70, and the line runs
                // parallel to Y from `YExtentMinFeet` to `YExtentMaxFeet` at that x.
                var x = arguments.XStartPositionFeet + index * arguments.XSpacingFeet;
                var label = GenerateLabel(arguments.XStartLabel, arguments.XNamingStyle, index);
                results.Add(CreateGrid(
                    document,
                    new XYZ(x, arguments.YExtentMinFeet, arguments.ElevationFeet),
                    new XYZ(x, arguments.YExtentMaxFeet, arguments.ElevationFeet),
                    label,
                    "X",
                    x,
                    existingNames));
            }

            // Horizontal lines reuse the same name set as the vertical ones. For example, numeric
            // X and Y labels both starting at "1" turn the first Y grid into "1-1".
            for (var index = 0; index < arguments.YCount; index++)
            {
                var y = arguments.YStartPositionFeet + index * arguments.YSpacingFeet;
                var label = GenerateLabel(arguments.YStartLabel, arguments.YNamingStyle, index);
                results.Add(CreateGrid(
                    document,
                    new XYZ(arguments.XExtentMinFeet, y, arguments.ElevationFeet),
                    new XYZ(arguments.XExtentMaxFeet, y, arguments.ElevationFeet),
                    label,
                    "Y",
                    y,
                    existingNames));
            }

            // The second count is the number of lines whose final name differs from the generated
            // label.
            return new RevitGridSystemResult(results.Count, results.Count(result => result.Renamed), results);
        }

        /// <summary>
        /// Grid creation order matters: the unique name is chosen before the grid exists, then
        /// recorded in `existingNames` so every later line in the batch sees it.
        /// </summary>
        private static RevitGridSystemLineResult CreateGrid(Document document, XYZ start, XYZ end, string requestedName, string axis, double positionFeet, HashSet<string> existingNames)
        {
            var name = UniqueName(requestedName, existingNames);
            var grid = Grid.Create(document, Line.CreateBound(start, end));
            grid.Name = name;
            existingNames.Add(name);
            // `UniqueName` returns the requested name unchanged when it is free, so `Renamed` is
            // true only when a numeric suffix was added.
            return new RevitGridSystemLineResult(grid.Id.ToInt64(), name, requestedName, axis, positionFeet, !string.Equals(name, requestedName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Unlike grids, a level name clash is not renamed. It throws, which fails the batch
        /// partway through whatever levels were already created in this call.
        /// </summary>
        private static RevitCreateLevelsResult CreateLevels(Document document, IReadOnlyList<RevitLevelCreationRequest> requests)
        {
            var existingNames = new HashSet<string>(
                new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().Select(level => level.Name),
                StringComparer.OrdinalIgnoreCase);
            // The first view family type of each kind is looked up once for the whole batch. A
            // null type does not fail the call; it only skips the requested views and records a
            // warning.
            var floorType = FindViewFamilyType(document, ViewFamily.FloorPlan);
            var ceilingType = FindViewFamilyType(document, ViewFamily.CeilingPlan);
            var created = new List<RevitCreatedLevelResult>(requests.Count);
            var warnings = new HashSet<string>(StringComparer.Ordinal);

            foreach (var request in requests)
            {
                // `HashSet.Add` returns false for a name already present, case-insensitively. This
                // catches both existing document levels and earlier entries in the same batch.
                if (!existingNames.Add(request.Name))
                {
                    throw new InvalidOperationException("Every requested level name must be unique and absent from the document.");
                }

                var level = Level.Create(document, request.ElevationFeet);
                level.Name = request.Name;
                // The building-story flag is written as 1 or 0 only when the parameter exists and
                // is writable; otherwise it is silently left at whatever Revit assigned.
                var storyParameter = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
                if (storyParameter != null && !storyParameter.IsReadOnly)
                {
                    storyParameter.Set(request.IsBuildingStory ? 1 : 0);
                }

                ElementId floorPlanId = null;
                if (request.CreateFloorPlan)
                {
                    if (floorType == null)
                    {
                        warnings.Add("floorPlanTypeUnavailable");
                    }
                    else
                    {
                        floorPlanId = ViewPlan.Create(document, floorType.Id, level.Id).Id;
                    }
                }

                ElementId ceilingPlanId = null;
                if (request.CreateCeilingPlan)
                {
                    if (ceilingType == null)
                    {
                        warnings.Add("ceilingPlanTypeUnavailable");
                    }
                    else
                    {
                        ceilingPlanId = ViewPlan.Create(document, ceilingType.Id, level.Id).Id;
                    }
                }

                // Elevation is read back from the created level rather than echoed from the
                // request. Plan ids are null when the view was not requested or its type was
                // unavailable.
                created.Add(new RevitCreatedLevelResult(level.Id.ToInt64(), level.Name, level.Elevation, floorPlanId?.ToInt64(), ceilingPlanId?.ToInt64()));
            }

            // Warnings are sorted so the output order does not depend on hash set ordering.
            return new RevitCreateLevelsResult(created.Count, created, warnings.OrderBy(value => value).ToList());
        }

        private static RevitCreateRoomsResult CreateRooms(Document document, IReadOnlyList<RevitRoomCreationRequest> requests)
        {
            var existingNumbers = new HashSet<string>(
                new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().Cast<Room>()
                    .Select(room => room.Number)
                    .Where(number => !string.IsNullOrWhiteSpace(number)),
                StringComparer.OrdinalIgnoreCase);
            // Numbers are trimmed and blank ones dropped, so rooms without a number never count as
            // duplicates. `Cast<string>` only changes the static element type.
            var requestedNumbers = requests
                .Select(request => request.Number?.Trim())
                .Where(number => !string.IsNullOrWhiteSpace(number))
                .Cast<string>()
                .ToList();
            // The check runs before any room is created and rejects duplicates within the batch or
            // clashes with existing rooms, case-insensitively. For example, "101" and " 101 "
            // collide after trimming.
            if (requestedNumbers.Count != requestedNumbers.Distinct(StringComparer.OrdinalIgnoreCase).Count() ||
                requestedNumbers.Any(existingNumbers.Contains))
            {
                throw new InvalidOperationException("Requested room numbers must be unique and absent from the document.");
            }

            var created = new List<RevitCreatedRoomResult>(requests.Count);
            foreach (var request in requests)
            {
                // Each room resolves its own level, so one batch may place rooms on different
                // levels.
                var level = ResolveLevel(document, request.LevelId, request.LevelName);
                // A null result from `NewRoom` becomes an exception instead of being skipped.
                var room = document.Create.NewRoom(level, new UV(request.X, request.Y))
                    ?? throw new InvalidOperationException("A room could not be created at one of the requested points.");

                // Each setter returns immediately for an absent value. Any value that is present
                // but cannot be applied throws, so a partly configured room is never reported as
                // created.
                SetStringParameter(room, BuiltInParameter.ROOM_NAME, request.Name);
                SetStringParameter(room, BuiltInParameter.ROOM_NUMBER, request.Number);
                SetStringParameter(room, BuiltInParameter.ROOM_DEPARTMENT, request.Department);
                SetStringParameter(room, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, request.Comments);
                SetElementIdParameter(room, BuiltInParameter.ROOM_UPPER_LEVEL, request.UpperLimitLevelId, document);
                SetDoubleParameter(room, BuiltInParameter.ROOM_UPPER_OFFSET, request.UpperLimitOffsetFeet);
                SetDoubleParameter(room, BuiltInParameter.ROOM_LOWER_OFFSET, request.BaseOffsetFeet);
                // Regeneration is needed before reading `Location` and `Area`. A zero or negative
                // area after placement is treated as a point outside any enclosed region.
                document.Regenerate();
                if (room.Location == null || room.Area <= 0)
                {
                    throw new InvalidOperationException("A requested room point is unplaced or not enclosed.");
                }

                // The name prefers the `ROOM_NAME` parameter text and falls back to `room.Name`. A
                // null number is reported as an empty string.
                created.Add(new RevitCreatedRoomResult(
                    room.Id.ToInt64(),
                    room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? room.Name,
                    room.Number ?? string.Empty,
                    level.Id.ToInt64(),
                    level.Name,
                    room.Area,
                    room.Perimeter));
            }

            return new RevitCreateRoomsResult(created.Count, created);
        }

        /// <summary>
        /// Returns the first matching type in collector order, or null when the document has none
        /// of that family.
        /// </summary>
        private static ViewFamilyType FindViewFamilyType(Document document, ViewFamily family)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(type => type.ViewFamily == family);
        }

        /// <summary>
        /// `levelId` takes precedence: when both are given, `levelName` is ignored. Name matching
        /// trims the request and compares case-insensitively, taking the first level that matches.
        /// </summary>
        private static Level ResolveLevel(Document document, long? levelId, string levelName)
        {
            if (levelId.HasValue)
            {
                return document.GetElement(levelId.Value.ToElementId()) as Level
                    ?? throw new InvalidOperationException("The requested levelId does not identify a level.");
            }

            if (!string.IsNullOrWhiteSpace(levelName))
            {
                return new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                    .FirstOrDefault(level => string.Equals(level.Name, levelName.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("The requested levelName was not found.");
            }

            // `ValidateRoomRequests` already rejects requests with neither reference, so this
            // guards direct calls.
            throw new ArgumentException("Each room requires levelId or levelName.", "rooms");
        }

        /// <summary>
        /// Null, empty or whitespace-only values leave the parameter untouched. Other values are
        /// trimmed before being written.
        /// </summary>
        private static void SetStringParameter(Element element, BuiltInParameter parameterId, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var parameter = element.get_Parameter(parameterId);
            // A missing parameter, a read-only parameter or a rejected `Set` all produce the same
            // exception.
            if (parameter == null || parameter.IsReadOnly || !parameter.Set(value.Trim()))
            {
                throw new InvalidOperationException("A requested room text parameter could not be set.");
            }
        }

        /// <summary>
        /// A null value means the offset was not requested. Zero is a real value and is written.
        /// </summary>
        private static void SetDoubleParameter(Element element, BuiltInParameter parameterId, double? value)
        {
            if (!value.HasValue)
            {
                return;
            }

            var parameter = element.get_Parameter(parameterId);
            if (parameter == null || parameter.IsReadOnly || !parameter.Set(value.Value))
            {
                throw new InvalidOperationException("A requested room offset parameter could not be set.");
            }
        }

        /// <summary>
        /// The id must resolve to a `Level` in the document before it is written to the parameter;
        /// any other element kind is rejected.
        /// </summary>
        private static void SetElementIdParameter(Element element, BuiltInParameter parameterId, long? value, Document document)
        {
            if (!value.HasValue)
            {
                return;
            }

            var elementId = value.Value.ToElementId();
            if (!(document.GetElement(elementId) is Level))
            {
                throw new InvalidOperationException("The requested upper-limit id does not identify a level.");
            }

            var parameter = element.get_Parameter(parameterId);
            if (parameter == null || parameter.IsReadOnly || !parameter.Set(elementId))
            {
                throw new InvalidOperationException("The requested room upper limit could not be set.");
            }
        }

        /// <summary>
        /// Numeric labels add the offset to the parsed start, so "5" at offset 3 gives "8", and
        /// overflow raises `OverflowException` through `checked`. Any other style, in practice only
        /// "alphabetic" after validation, converts through the alphabetic index and back.
        /// </summary>
        private static string GenerateLabel(string startLabel, string namingStyle, int offset)
        {
            if (string.Equals(namingStyle, "numeric", StringComparison.OrdinalIgnoreCase))
            {
                return checked(int.Parse(startLabel, NumberStyles.Integer, CultureInfo.InvariantCulture) + offset)
                    .ToString(CultureInfo.InvariantCulture);
            }

            return AlphabeticLabel(AlphabeticIndex(startLabel) + offset);
        }

        /// <summary>
        /// Reads the label as bijective base-26 (A=1 … Z=26) and subtracts one to get a zero-based
        /// index. For example, "A" gives 0, "Z" gives 25, and "AB" gives 1*26+2-1 = 27. Lowercase
        /// input is accepted through upper-casing.
        /// </summary>
        private static int AlphabeticIndex(string label)
        {
            var value = 0;
            foreach (var character in label.Trim().ToUpperInvariant())
            {
                if (character < 'A' || character > 'Z')
                {
                    throw new ArgumentException("Alphabetic grid labels may contain only A-Z.");
                }

                // `checked` turns very long labels into an `OverflowException` instead of wrapping
                // to a wrong index.
                value = checked(value * 26 + (character - 'A' + 1));
            }

            return value - 1;
        }

        /// <summary>
        /// Inverse of `AlphabeticIndex`. For example, index 27 becomes number 28: the first pass
        /// decrements to 27 and pushes 'B' (27 % 26), leaving 1; the next pass decrements to 0 and
        /// pushes 'A'. Popping the stack gives "AB".
        /// </summary>
        private static string AlphabeticLabel(int index)
        {
            var number = checked(index + 1);
            var characters = new Stack<char>();
            while (number > 0)
            {
                // Decrementing before the modulo makes the digits bijective, so 26 maps to "Z"
                // rather than needing a zero digit.
                number--;
                characters.Push((char)('A' + number % 26));
                number /= 26;
            }

            return new string(characters.ToArray());
        }

        /// <summary>
        /// Appends "-1", "-2" and so on until a free name is found, using the set's
        /// case-insensitive comparison. For example, if "A" and "A-1" exist, the result is "A-2".
        /// The loop ends because the set is finite.
        /// </summary>
        private static string UniqueName(string requestedName, HashSet<string> existingNames)
        {
            if (!existingNames.Contains(requestedName))
            {
                return requestedName;
            }

            for (var suffix = 1; ; suffix++)
            {
                var candidate = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", requestedName, suffix);
                if (!existingNames.Contains(candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// Checks run in this order: counts, spacing, extents, labels. The first failure determines
        /// which message the caller sees.
        /// </summary>
        private static void ValidateGridArguments(GridSystemArguments arguments)
        {
            if (arguments.XCount < 1 || arguments.XCount > MaximumBatchSize ||
                arguments.YCount < 1 || arguments.YCount > MaximumBatchSize)
            {
                throw new ArgumentOutOfRangeException("xCount/yCount", "Grid counts must be between 1 and 500.");
            }

            if (arguments.XSpacingFeet <= 0 || arguments.YSpacingFeet <= 0)
            {
                throw new ArgumentOutOfRangeException("spacing", "Grid spacing must be positive.");
            }

            // Equal minimum and maximum are rejected too, since they would give zero-length grid
            // lines.
            if (arguments.XExtentMinFeet >= arguments.XExtentMaxFeet ||
                arguments.YExtentMinFeet >= arguments.YExtentMaxFeet)
            {
                throw new ArgumentException("Grid minimum extents must be less than maximum extents.");
            }

            ValidateNaming(arguments.XStartLabel, arguments.XNamingStyle, "x");
            ValidateNaming(arguments.YStartLabel, arguments.YNamingStyle, "y");
        }

        /// <summary>
        /// A blank label fails first. Numeric parsing with `NumberStyles.Integer` accepts a leading
        /// sign and surrounding whitespace, so "-3" is a valid start. The alphabetic branch calls
        /// `AlphabeticIndex` only for its exception on non-letter characters. Style names match
        /// case-insensitively, and any other style is rejected.
        /// </summary>
        private static void ValidateNaming(string startLabel, string namingStyle, string axis)
        {
            if (string.IsNullOrWhiteSpace(startLabel))
            {
                throw new ArgumentException(axis + "StartLabel is required.");
            }

            if (string.Equals(namingStyle, "numeric", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(startLabel, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                {
                    throw new ArgumentException(axis + "StartLabel must be an integer for numeric naming.");
                }
            }
            else if (string.Equals(namingStyle, "alphabetic", StringComparison.OrdinalIgnoreCase))
            {
                AlphabeticIndex(startLabel);
            }
            else
            {
                throw new ArgumentException(axis + "NamingStyle must be alphabetic or numeric.");
            }
        }

        /// <summary>
        /// Null, empty or oversized lists fail first. Blank names are rejected before the
        /// uniqueness check, which calls `Trim` on every name.
        /// </summary>
        private static void ValidateLevelRequests(IReadOnlyList<RevitLevelCreationRequest> requests)
        {
            if (requests == null || requests.Count == 0 || requests.Count > MaximumBatchSize)
            {
                throw new ArgumentException("levels must contain between 1 and 500 items.", "levels");
            }

            if (requests.Any(request => string.IsNullOrWhiteSpace(request.Name)))
            {
                throw new ArgumentException("Every level requires a non-empty name.", "levels");
            }

            // Batch uniqueness is judged on trimmed names, case-insensitively. For example, "L1"
            // and "l1 " count as duplicates.
            if (requests.Select(request => request.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != requests.Count)
            {
                throw new ArgumentException("Level names must be unique within the batch.", "levels");
            }
        }

        private static void ValidateRoomRequests(IReadOnlyList<RevitRoomCreationRequest> requests)
        {
            if (requests == null || requests.Count == 0 || requests.Count > MaximumBatchSize)
            {
                throw new ArgumentException("rooms must contain between 1 and 500 items.", "rooms");
            }

            if (requests.Any(request => request.LevelId == null && string.IsNullOrWhiteSpace(request.LevelName)))
            {
                throw new ArgumentException("Every room requires levelId or levelName.", "rooms");
            }
        }

        /// <summary>
        /// Every integer property built here is bounded to 1..`MaximumBatchSize`, so this helper
        /// fits only the grid counts.
        /// </summary>
        private static RevitToolSchemas.SchemaProperty IntegerProperty(string name, string description)
            => new RevitToolSchemas.SchemaProperty(name, RevitToolSchemas.Integer(description, 1, MaximumBatchSize), true);

        /// <summary>
        /// Numbers are required unless the caller passes false.
        /// </summary>
        private static RevitToolSchemas.SchemaProperty NumberProperty(string name, string description, bool required = true)
            => new RevitToolSchemas.SchemaProperty(name, RevitToolSchemas.Number(description), required);

        private static RevitToolSchemas.SchemaProperty StringProperty(string name, string description, bool required)
            => new RevitToolSchemas.SchemaProperty(name, RevitToolSchemas.String(description), required);

        /// <summary>
        /// The allowed values are passed into the string schema alongside the description.
        /// </summary>
        private static RevitToolSchemas.SchemaProperty EnumProperty(string name, string description, IReadOnlyCollection<string> values, bool required)
            => new RevitToolSchemas.SchemaProperty(name, RevitToolSchemas.String(description, values), required);

        /// <summary>
        /// Only `name` and `elevationFeet` are required. The three flags may be omitted.
        /// </summary>
        private static JObject LevelRequestSchema()
            => RevitToolSchemas.CreateObject(
                StringProperty("name", "Unique level name.", true),
                NumberProperty("elevationFeet", "Level elevation in Revit internal feet."),
                new RevitToolSchemas.SchemaProperty("isBuildingStory", RevitToolSchemas.Boolean("Mark as building story. Default true."), false),
                new RevitToolSchemas.SchemaProperty("createFloorPlan", RevitToolSchemas.Boolean("Create a floor plan view. Default false."), false),
                new RevitToolSchemas.SchemaProperty("createCeilingPlan", RevitToolSchemas.Boolean("Create a ceiling plan view. Default false."), false));

        /// <summary>
        /// Only `x` and `y` are required in the schema. The "either levelId or levelName" rule
        /// cannot be expressed here and is enforced by `ValidateRoomRequests`.
        /// </summary>
        private static JObject RoomRequestSchema()
            => RevitToolSchemas.CreateObject(
                new RevitToolSchemas.SchemaProperty("levelId", RevitToolSchemas.Integer("Existing Level ElementId; required when levelName is omitted."), false),
                StringProperty("levelName", "Exact existing level name; required when levelId is omitted.", false),
                NumberProperty("x", "Room point X in Revit internal feet."),
                NumberProperty("y", "Room point Y in Revit internal feet."),
                StringProperty("name", "Optional room name.", false),
                StringProperty("number", "Optional unique room number.", false),
                new RevitToolSchemas.SchemaProperty("upperLimitLevelId", RevitToolSchemas.Integer("Optional upper-limit Level ElementId."), false),
                NumberProperty("upperLimitOffsetFeet", "Optional upper-limit offset in feet.", false),
                NumberProperty("baseOffsetFeet", "Optional base offset in feet.", false),
                StringProperty("department", "Optional department.", false),
                StringProperty("comments", "Optional comments.", false));

        /// <summary>
        /// Strings default to empty rather than null. Numeric fields default to 0, which is where
        /// omitted start positions and elevation get their value.
        /// </summary>
        private sealed class GridSystemArguments
        {
            public int XCount { get; set; }
            public double XSpacingFeet { get; set; }
            public string XStartLabel { get; set; } = string.Empty;
            public string XNamingStyle { get; set; } = string.Empty;
            public int YCount { get; set; }
            public double YSpacingFeet { get; set; }
            public string YStartLabel { get; set; } = string.Empty;
            public string YNamingStyle { get; set; } = string.Empty;
            public double XExtentMinFeet { get; set; }
            public double XExtentMaxFeet { get; set; }
            public double YExtentMinFeet { get; set; }
            public double YExtentMaxFeet { get; set; }
            public double XStartPositionFeet { get; set; }
            public double YStartPositionFeet { get; set; }
            public double ElevationFeet { get; set; }
        }

        /// <summary>
        /// `Levels` may stay null when the property is absent, and `ValidateLevelRequests` rejects
        /// that case.
        /// </summary>
        private sealed class CreateLevelsArguments
        {
            public List<RevitLevelCreationRequest> Levels { get; set; }
        }

        /// <summary>
        /// `Rooms` may stay null when the property is absent, and `ValidateRoomRequests` rejects
        /// that case.
        /// </summary>
        private sealed class CreateRoomsArguments
        {
            public List<RevitRoomCreationRequest> Rooms { get; set; }
        }
    }
}
