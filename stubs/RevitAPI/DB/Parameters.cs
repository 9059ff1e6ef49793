// Stand-in for the Revit API (not Revit): the built-in parameters the add-in names.
// Values follow Revit's where known; the rest are unique negative numbers.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        ELEM_PARTITION_PARAM = -1002067,
        HOST_AREA_COMPUTED = -1012805,
        LEVEL_IS_BUILDING_STORY = -1007109,
        ROOF_LEVEL_OFFSET_PARAM = -1001301,
        ROOF_SLOPE = -1001307,
        ROOM_NAME = -1006901,
        ROOM_NUMBER = -1006900,
        ROOM_DEPARTMENT = -1006917,
        ROOM_OCCUPANCY = -1006919,
        ROOM_PHASE = -1006920,
        ROOM_UPPER_LEVEL = -1006930,
        ROOM_UPPER_OFFSET = -1006931,
        ROOM_LOWER_OFFSET = -1006932,
        STRUCTURAL_BEAM_END0_ELEVATION = -1013410,
        STRUCTURAL_BEAM_END1_ELEVATION = -1013411,
        // The stand-in's own standard parameters of walls, floors, roofs, levels and rooms.
        LEVEL_ELEV = -1007000,
        WALL_USER_HEIGHT_PARAM = -1001300,
        WALL_BASE_OFFSET = -1001108,
        CURVE_ELEM_LENGTH = -1004005,
        HOST_VOLUME_COMPUTED = -1012806,
        HOST_PERIMETER_COMPUTED = -1012804,
        ROOM_AREA = -1006902,
        ROOM_PERIMETER = -1006903,
    }
}
