/*
 * Holds the settings of one apply action, a flag-set ApplyType plus an optional material, integer
 * value or resource path, and answers questions about which flags that type carries. Each
 * constructor calls Init first, so fields it does not take keep the defaults: includeLocked true,
 * useLatestColor false, whichSide 0, intValue -1. The static helpers test any ApplyType with a
 * bitwise AND, and the instance versions pass in this object's own type.
 */
using System;
using UnityEngine;

public class ApplyData
{
    public ApplyType type;
    
    public bool includeLocked,
                useLatestColor;
                
    public int whichSide;
    
    public Material material;
    public int intValue;
    
    public String resourcePath;
    
    public ApplyData(Material mtl, ApplyType extraTypeFlags=ApplyType.NONE) {
        Init();
        // The MATERIAL flag is always OR'd in here, so for example passing DOOR yields MATERIAL |
        // DOOR, which makes IsDoorMaterial true.
        type = ApplyType.MATERIAL | extraTypeFlags;
        material = mtl;
    }

    public ApplyData(ApplyType applyType, int _intValue) {
        Init();
        // Unlike the material constructor, the type is replaced outright, so MATERIAL is set only
        // if applyType already contains it.
        type = applyType;
        intValue = _intValue;
    }

    public ApplyData(ApplyType applyType, String path = null) {
        Init();
        type = applyType;
        resourcePath = path;
    }

    public void Init() {
        // This MATERIAL value is overwritten by every constructor right after Init returns.
        type = ApplyType.MATERIAL;
        includeLocked = true;
        useLatestColor = false;
        whichSide = 0;
        material = null;
        intValue = -1;
        resourcePath = null;
    }

    public static bool ApplyTypeHas(ApplyType applyType, ApplyType searchFor) {
        // True when the two values share at least one set bit, so a searchFor with several bits
        // matches if any one of them is present.
        return (applyType & searchFor) != 0;
    }

    public static bool ApplyTypeHasAny(ApplyType applyType, params ApplyType[] searchFor) {
        var lenghtInt = searchFor.Length;
        // Stops at the first matching flag; an empty searchFor array returns false.
        for (int i = 0; i < lenghtInt; i++)
        {
            var applyTypeSearch = searchFor[i];
            if (ApplyTypeHas(applyType, applyTypeSearch)) return true;
        }
        return false;
    }
    public bool HasAny(params ApplyType[] searchFor) {
        return ApplyTypeHasAny(type, searchFor);
    }
    public static bool IsSkirtOrCornice(ApplyType applyType) {
        return ApplyTypeHasAny (applyType,
            ApplyType.SKIRTING,
            ApplyType.CORNICE
        );
    }
    public bool IsSkirtOrCornice() {
        return IsSkirtOrCornice(type);
    }
    public static bool IsArchitrave(ApplyType applyType) {
        return ApplyTypeHasAny (applyType,
            ApplyType.DOOR_ARCH,
            ApplyType.WINDOW_ARCH,
            ApplyType.SILL,
            ApplyType.APRON
        );
    }
    public bool IsArchitrave() {
        return IsArchitrave(type);
    }
    public static bool IsSkirtingObjRelated(ApplyType applyType) {
        return IsSkirtOrCornice(applyType) || IsArchitrave(applyType);
    }
    public bool IsSkirtingObjRelated() {
        return IsSkirtingObjRelated(type);
    }
    /// <summary>
    ///  If Material apply type applied
    /// </summary>
    public bool IsMaterialRelated(params ApplyType[] otherApplyTypes) {
        // This zero-argument call binds to the private overload below, which C# prefers over the
        // params form; with no otherApplyTypes the result is false even when MATERIAL is set.
        if (!IsMaterialRelated()) return false;
        return HasAny(otherApplyTypes);
    }
    public bool IsCovingSkirtingMaterial() {
        return IsMaterialRelated(
            ApplyType.CORNICE,
            ApplyType.SKIRTING
        );
    }

    public bool IsArchitraveMaterial() {
        return IsMaterialRelated(
            ApplyType.DOOR_ARCH,
            ApplyType.WINDOW_ARCH
        );
    }
    public bool IsDoorMaterial() {
        return IsMaterialRelated(
            ApplyType.DOOR
        );
    }
    public static bool IsKitchenBenchRelated(ApplyType applyType) {
        return ApplyTypeHasAny (applyType,
            ApplyType.BENCH_TOP,
            ApplyType.BENCH_FRONT
        );
    }
    public static bool IsStairRelated(ApplyType applyType) {
        return ApplyTypeHasAny (applyType,
            ApplyType.STAIR_STEP,
            ApplyType.STAIR_RISER,
            ApplyType.STAIR_SUPPORT,
            ApplyType.STAIR_SUPPORT_TYPE,
            ApplyType.STAIR_BENEATH_TYPE,
            ApplyType.STAIR_RISER_PRESENCE,
            ApplyType.STAIR_REVERSE,
            ApplyType.STAIR_WINDER_STYLE
        );
    }
    public bool IsDoorRelated() {
        return IsMaterialRelated(
            ApplyType.DOOR
        );
    }
    public bool IsArchitraveRelated() {
        return IsArchitrave() || IsArchitraveMaterial();
    }

    private bool IsMaterialRelated() {
        return ApplyTypeHas(type, ApplyType.MATERIAL);
    }
}
