using System;

// What a change from the selection menu applies to. Bits: MATERIAL and SHOW modify the target kind
// (e.g. BENCH_FRONT|MATERIAL, SKIRTING|SHOW); ObjectInfo.GetLockBit tests MATERIAL, BENCH_FRONT and the stair bits.
[Flags]
public enum ApplyType
{
    NONE =                  0,
    MATERIAL =              1<<0,
    SKIRTING =              1<<1,
    CORNICE =               1<<2,
    DOOR =                  1<<3,
    DOOR_ARCH =             1<<4,
    WINDOW_ARCH =           1<<5,
    SILL =                  1<<6,
    APRON =                 1<<7,
    SHOW =                  1<<8,
    BENCH_TOP =             1<<9,
    BENCH_FRONT =           1<<10,
    WALL_HEIGHT =           1<<11,
    STAIR_STEP =            1<<12,
    STAIR_RISER =           1<<13,
    STAIR_SUPPORT =         1<<14,
    STAIR_SUPPORT_TYPE =    1<<15,
    STAIR_BENEATH_TYPE =    1<<16,
    STAIR_RISER_PRESENCE =  1<<17,
    STAIR_REVERSE =         1<<18,
    STAIR_WINDER_STYLE =    1<<19,
    VARIANT =               1<<20,

    // the modifier bits, cleared to leave the kind of architrave (DOOR_ARCH, WINDOW_ARCH, SILL, APRON)
    ARCH =                  MATERIAL|SHOW
}
