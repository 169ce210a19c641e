/*
 * Each modifier is a single-bit flag, so they combine: Control | Shift = 0x6.
 */
using System;

namespace Ralberel.Windows.Services;

[Flags]
public enum HotkeyModifiers : uint
{
    Alt = 0x1,
    Control = 0x2,
    Shift = 0x4,
    Windows = 0x8,
}
