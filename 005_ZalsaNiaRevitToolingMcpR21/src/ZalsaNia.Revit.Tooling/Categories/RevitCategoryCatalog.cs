/*
 * Maps free-text category tokens to Revit categories and describes those categories as
 * serializable metadata; tokens can be English or Russian names or BuiltInCategory enum names. A
 * fixed table of curated entries supplies a display name, a ru-RU name, a domain label and aliases
 * for each category. Every comparison goes through Normalize, so tokens and aliases are folded the
 * same way. Resolution tries an enum parse, then the curated aliases, then the display names of
 * the live document's categories, and the list and id resolvers add their own fallback and error
 * reporting on top. GetMetadata merges the curated entry with what the open document reports for
 * the same category.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.Categories
{
    /// <summary>
    /// One curated catalog row, immutable after construction and serialized with the JSON names
    /// given on its properties.
    /// </summary>
    public sealed class RevitCategoryCatalogEntry
    {
        /// <summary>
        /// Builds the alias list in this order: the display name, the enum name, each non-blank
        /// localized value, then each non-blank extra alias. localizedNames must not be null
        /// because its Values are enumerated, while extraAliases may be null.
        /// </summary>
        public RevitCategoryCatalogEntry(
            string name,
            IReadOnlyDictionary<string, string> localizedNames,
            BuiltInCategory builtInCategory,
            string domain,
            params string[] extraAliases)
        {
            Name = name;
            LocalizedNames = localizedNames;
            BuiltInCategory = builtInCategory;
            Domain = domain;

            // For the Walls row the list starts as "Walls" and "OST_Walls".
            var aliases = new List<string> { name, builtInCategory.ToString() };
            foreach (var value in localizedNames.Values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    aliases.Add(value);
            }
            if (extraAliases != null)
            {
                foreach (var alias in extraAliases)
                {
                    if (!string.IsNullOrWhiteSpace(alias))
                        aliases.Add(alias);
                }
            }
            // Distinct uses the default case-sensitive comparer, so aliases that differ only in
            // case are both kept; lookups fold case through Normalize anyway.
            Aliases = aliases.Distinct().ToArray();
        }

        [JsonProperty("name")] public string Name { get; }
        [JsonProperty("localizedNames")] public IReadOnlyDictionary<string, string> LocalizedNames { get; }
        [JsonProperty("builtinCategory")] public BuiltInCategory BuiltInCategory { get; }
        [JsonProperty("domain")] public string Domain { get; }
        [JsonProperty("aliases")] public IReadOnlyList<string> Aliases { get; }
    }

    public static class RevitCategoryCatalog
    {
        /// <summary>
        /// Culture key under which each curated entry stores its single localized name.
        /// </summary>
        private const string RuRu = "ru-RU";

        /// <summary>
        /// Order matters because alias lookup and Find both return the first matching row. Each row
        /// passes the ru-RU name in the tuple's first slot, and Curated does not read the second
        /// slot.
        /// </summary>
        private static readonly IReadOnlyList<RevitCategoryCatalogEntry> Entries = new RevitCategoryCatalogEntry[]
        {
            Curated("Walls", ("Стены", null), BuiltInCategory.OST_Walls, "architecture", "wall", "стена"),
            Curated("Doors", ("Двери", null), BuiltInCategory.OST_Doors, "architecture", "door", "дверь"),
            Curated("Windows", ("Окна", null), BuiltInCategory.OST_Windows, "architecture", "window", "окно"),
            Curated("Floors", ("Перекрытия", null), BuiltInCategory.OST_Floors, "architecture", "floor", "перекрытие", "пол"),
            Curated("Ceilings", ("Потолки", null), BuiltInCategory.OST_Ceilings, "architecture", "ceiling", "потолок"),
            Curated("Roofs", ("Крыши", null), BuiltInCategory.OST_Roofs, "architecture", "roof", "крыша"),
            Curated("Stairs", ("Лестницы", null), BuiltInCategory.OST_Stairs, "architecture", "stair", "лестница"),
            Curated("Railings", ("Ограждения", null), BuiltInCategory.OST_StairsRailing, "architecture", "railing", "ограждение"),
            Curated("Ramps", ("Пандусы", null), BuiltInCategory.OST_Ramps, "architecture", "ramp", "пандус"),
            Curated("Rooms", ("Помещения", null), BuiltInCategory.OST_Rooms, "architecture", "room", "помещение"),
            Curated("Curtain Panels", ("Панели витража", null), BuiltInCategory.OST_CurtainWallPanels, "facade", "curtain panels", "панели витража"),
            Curated("Curtain Wall Mullions", ("Импосты витража", null), BuiltInCategory.OST_CurtainWallMullions, "facade", "mullions", "импосты"),
            Curated("Columns", ("Колонны", null), BuiltInCategory.OST_Columns, "architecture", "column", "колонна"),
            Curated("Structural Columns", ("Несущие колонны", null), BuiltInCategory.OST_StructuralColumns, "structure", "structural column", "несущая колонна"),
            Curated("Structural Framing", ("Каркас несущий", null), BuiltInCategory.OST_StructuralFraming, "structure", "framing", "балки", "балка"),
            Curated("Structural Foundations", ("Фундаменты", null), BuiltInCategory.OST_StructuralFoundation, "structure", "foundation", "фундамент"),
            Curated("Structural Rebar", ("Арматура", null), BuiltInCategory.OST_Rebar, "structure", "rebar", "арматура"),
            Curated("Ducts", ("Воздуховоды", null), BuiltInCategory.OST_DuctCurves, "mep", "duct", "воздуховод"),
            Curated("Duct Fittings", ("Фитинги воздуховодов", null), BuiltInCategory.OST_DuctFitting, "mep", "duct fitting", "фитинг воздуховода"),
            Curated("Mechanical Equipment", ("Мех. оборудование", null), BuiltInCategory.OST_MechanicalEquipment, "mep", "mechanical equipment"),
            Curated("Pipes", ("Трубы", null), BuiltInCategory.OST_PipeCurves, "mep", "pipe", "труба"),
            Curated("Pipe Fittings", ("Фитинги труб", null), BuiltInCategory.OST_PipeFitting, "mep", "pipe fitting", "фитинг труб"),
            Curated("Plumbing Fixtures", ("Сантехника", null), BuiltInCategory.OST_PlumbingFixtures, "mep", "plumbing fixture", "сантехника"),
            Curated("Cable Trays", ("Кабельные лотки", null), BuiltInCategory.OST_CableTray, "mep", "cable tray", "кабельный лоток"),
            Curated("Conduits", ("Короба", null), BuiltInCategory.OST_Conduit, "mep", "conduit", "короб"),
            Curated("Electrical Equipment", ("Электрооборудование", null), BuiltInCategory.OST_ElectricalEquipment, "mep", "electrical equipment"),
            Curated("Electrical Fixtures", ("Электроприборы", null), BuiltInCategory.OST_ElectricalFixtures, "mep", "electrical fixture"),
            Curated("Lighting Fixtures", ("Осветительные приборы", null), BuiltInCategory.OST_LightingFixtures, "mep", "lighting fixture", "светильник"),
            Curated("Furniture", ("Мебель", null), BuiltInCategory.OST_Furniture, "interiors", "furniture", "мебель"),
            Curated("Generic Models", ("Обобщённые модели", null), BuiltInCategory.OST_GenericModel, "generic", "generic model"),
            Curated("Parking", ("Парковка", null), BuiltInCategory.OST_Parking, "site", "parking", "парковка"),
            Curated("Areas", ("Зоны", null), BuiltInCategory.OST_Areas, "architecture", "area", "зона"),
            Curated("Spaces", ("Пространства", null), BuiltInCategory.OST_MEPSpaces, "mep", "space", "пространство")
        };

        /// <summary>
        /// Exposes the same array instance as a read-only list.
        /// </summary>
        public static IReadOnlyList<RevitCategoryCatalogEntry> CuratedEntries => Entries;

        /// <summary>
        /// Returns true on the first of three tiers that succeeds: enum parse, then curated alias,
        /// then live document category name. A null doc skips the last tier. On failure the out
        /// value is default and logWarn, if given, is called once.
        /// </summary>
        public static bool TryResolveBuiltInCategory(
            string token,
            Document doc,
            out BuiltInCategory builtInCategory,
            Action<string> logDebug = null,
            Action<string> logWarn = null)
        {
            builtInCategory = default;
            if (string.IsNullOrWhiteSpace(token))
                return false;

            // Runs first, so exact enum names and simple spellings such as "walls" or "structural
            // columns" resolve without touching the table.
            if (TryParseBuiltInCategory(token, out builtInCategory))
            {
                logDebug?.Invoke($"[RevitCategoryCatalog] token='{token}' resolved by enum parse to {builtInCategory}");
                return true;
            }

            // The token and each alias pass through the same function, so "Curtain-Panels" and
            // "curtain panels" both fold to "curtainpanels" and match the Curtain Panels row.
            var normalized = Normalize(token);
            var curated = Entries.FirstOrDefault(candidate =>
                candidate.Aliases.Any(alias => Normalize(alias) == normalized));
            if (curated != null)
            {
                builtInCategory = curated.BuiltInCategory;
                logDebug?.Invoke($"[RevitCategoryCatalog] token='{token}' resolved by curated alias to {builtInCategory}");
                return true;
            }

            // Catches category names that are not in the curated table, compared in the document's
            // own display language.
            if (doc != null)
            {
                foreach (Category category in doc.Settings.Categories)
                {
                    if (category == null || string.IsNullOrWhiteSpace(category.Name))
                        continue;
                    if (Normalize(category.Name) != normalized)
                        continue;
                    // A name match whose Id is not a defined enum member is skipped, and the loop
                    // keeps checking later categories.
                    if (TryGetBuiltInCategory(category, out builtInCategory))
                    {
                        logDebug?.Invoke($"[RevitCategoryCatalog] token='{token}' resolved by live doc display name to {builtInCategory}");
                        return true;
                    }
                }
            }

            logWarn?.Invoke($"[RevitCategoryCatalog] token='{token}' did not resolve to any known category");
            return false;
        }

        /// <summary>
        /// Resolves each token on its own and returns distinct categories in first-seen order; a
        /// null sequence yields an empty list. For tokens "Walls", "OST_Walls", "doors" the result
        /// is OST_Walls, OST_Doors.
        /// </summary>
        public static IReadOnlyList<BuiltInCategory> ResolveBuiltInCategories(
            IEnumerable<string> tokens,
            Document doc,
            string argumentName = "category",
            bool warnOnUnresolved = true,
            Action<string> logDebug = null,
            Action<string> logWarn = null)
        {
            var list = new List<BuiltInCategory>();
            if (tokens == null)
                return list;

            foreach (var token in tokens)
            {
                if (string.IsNullOrWhiteSpace(token))
                    continue;
                // Passes null for logWarn so that an unresolved token is reported once, by the
                // argument-specific message below, and only when warnOnUnresolved is true.
                if (TryResolveBuiltInCategory(token, doc, out var cat, logDebug, null))
                {
                    if (!list.Contains(cat))
                        list.Add(cat);
                }
                else if (warnOnUnresolved)
                {
                    logWarn?.Invoke($"[RevitCategoryCatalog] argument '{argumentName}' has unresolved category token '{token}'. Examples: Walls, Стены, OST_Walls.");
                }
            }

            return list;
        }

        /// <summary>
        /// Returns an ElementId for a built-in category when one resolves, and otherwise the Id of
        /// a live category whose normalized name matches. When neither works it throws
        /// ArgumentException naming argumentName, and this includes a null or blank category.
        /// </summary>
        public static ElementId ResolveCategoryId(
            Document doc,
            string category,
            string argumentName = "category",
            Action<string> logDebug = null,
            Action<string> logWarn = null)
        {
            if (TryResolveBuiltInCategory(category, doc, out var builtIn, logDebug, logWarn))
                return new ElementId(builtIn);

            // Reaches live categories whose Ids are not defined BuiltInCategory members, which the
            // built-in path above cannot return.
            if (doc != null && !string.IsNullOrWhiteSpace(category))
            {
                var normalized = Normalize(category);
                foreach (Category candidate in doc.Settings.Categories)
                {
                    if (candidate != null && Normalize(candidate.Name) == normalized)
                    {
                        logDebug?.Invoke($"[RevitCategoryCatalog] argument '{argumentName}'='{category}' resolved to live Category.Id");
                        return candidate.Id;
                    }
                }
            }

            throw new ArgumentException(
                $"Argument '{argumentName}' is not a valid Revit category name or BuiltInCategory: '{category}'. Accepted examples: Walls, Стены, OST_Walls.",
                argumentName);
        }

        /// <summary>
        /// Starts from the enum name and value, fills the curated fields when the category is in
        /// the table, then overlays the live name and Id from doc. With a null doc, or a category
        /// the document cannot supply, LiveName stays empty and CategoryId stays the enum value.
        /// </summary>
        public static RevitCategoryMetadata GetMetadata(Document doc, BuiltInCategory builtInCategory)
        {
            var meta = new RevitCategoryMetadata
            {
                BuiltinCategory = builtInCategory.ToString(),
                CategoryId = (long)builtInCategory
            };

            var entry = Find(builtInCategory);
            if (entry != null)
            {
                meta.Name = entry.Name;
                meta.LocalizedNames = entry.LocalizedNames;
                meta.Domain = entry.Domain;
                meta.Aliases = entry.Aliases;
            }

            var liveCategory = TryGetCategory(doc, builtInCategory);
            if (liveCategory != null)
            {
                meta.LiveName = liveCategory.Name ?? string.Empty;
                // If reading the live Id throws, the enum value set above is kept.
                try { meta.CategoryId = liveCategory.Id.ToInt64(); } catch { }
            }

            return meta;
        }

        /// <summary>
        /// A null category yields an all-default metadata object, and a built-in category is
        /// delegated to the overload above. Any other category gets only its Id and its name, which
        /// fills both Name and LiveName.
        /// </summary>
        public static RevitCategoryMetadata GetMetadata(Document doc, Category category)
        {
            if (category == null)
                return new RevitCategoryMetadata();
            if (TryGetBuiltInCategory(category, out var builtInCategory))
                return GetMetadata(doc, builtInCategory);
            return new RevitCategoryMetadata
            {
                Name = category.Name ?? string.Empty,
                LiveName = category.Name ?? string.Empty,
                CategoryId = SafeIdValue(category.Id)
            };
        }

        public static RevitCategoryCatalogEntry Find(BuiltInCategory builtInCategory)
        {
            return Entries.FirstOrDefault(entry => entry.BuiltInCategory == builtInCategory);
        }

        /// <summary>
        /// Succeeds only when the category's Id, narrowed to int, is a defined BuiltInCategory
        /// member. Any exception from reading the Id is swallowed and reported as false.
        /// </summary>
        public static bool TryGetBuiltInCategory(Category category, out BuiltInCategory builtInCategory)
        {
            builtInCategory = default;
            if (category?.Id == null)
                return false;

            try
            {
                long raw = category.Id.ToInt64();
                if (Enum.IsDefined(typeof(BuiltInCategory), (int)raw))
                {
                    builtInCategory = (BuiltInCategory)(int)raw;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Folds a string for comparison. It trims, removes underscores, hyphens and spaces, maps ё
        /// to е and lowercases with the invariant culture, then decomposes with FormKD and drops
        /// non-spacing marks. "OST_Walls" becomes "ostwalls" and "Café" becomes "cafe". Null or
        /// blank input returns an empty string.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            var folded = value.Trim()
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .Replace("ё", "е").Replace("Ё", "Е")
                .ToLowerInvariant();

            // FormKD splits accented letters into a base letter plus combining marks, which the
            // loop below removes. It also folds compatibility forms, such as full-width letters,
            // to their plain equivalents.
            var decomposed = folded.Normalize(NormalizationForm.FormKD);
            var sb = new StringBuilder(decomposed.Length);

            foreach (var ch in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                    continue;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the single ru-RU name in a dictionary so every curated entry has the same
        /// localized-name shape.
        /// </summary>
        private static RevitCategoryCatalogEntry Curated(
            string name,
            (string RuRu, string Unused) localized,
            BuiltInCategory builtInCategory,
            string domain,
            params string[] extraAliases)
        {
            var localizedNames = new Dictionary<string, string>
            {
                [RuRu] = localized.RuRu
            };
            return new RevitCategoryCatalogEntry(name, localizedNames, builtInCategory, domain, extraAliases);
        }

        /// <summary>
        /// Returns null instead of throwing when doc is null or Revit cannot supply the category.
        /// </summary>
        private static Category TryGetCategory(Document doc, BuiltInCategory builtInCategory)
        {
            if (doc == null)
                return null;
            try
            {
                return Category.GetCategory(doc, builtInCategory);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries up to three spellings, case-insensitively, and drops duplicates. The spellings are
        /// the trimmed token, the token with an OST_ prefix added if it is missing, and the
        /// prefixed token with spaces removed. For "structural columns" the third spelling,
        /// "OST_structuralcolumns", parses to OST_StructuralColumns.
        /// </summary>
        private static bool TryParseBuiltInCategory(string token, out BuiltInCategory builtInCategory)
        {
            builtInCategory = default;
            var trimmed = token.Trim();
            var candidates = new[]
            {
                trimmed,
                trimmed.StartsWith("OST_", StringComparison.OrdinalIgnoreCase) ? trimmed : "OST_" + trimmed,
                "OST_" + trimmed.Replace(" ", string.Empty)
            }.Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var candidate in candidates)
            {
                // Enum.TryParse also accepts numeric strings and returns whatever number they
                // hold, so IsDefined rejects values that are not named members.
                if (Enum.TryParse(candidate, true, out builtInCategory) &&
                    Enum.IsDefined(typeof(BuiltInCategory), builtInCategory))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns -1 when the id is null or when reading its value throws.
        /// </summary>
        private static long SafeIdValue(ElementId id)
        {
            if (id == null)
                return -1;
            try { return id.ToInt64(); } catch { return -1; }
        }
    }
}
