using System.Runtime.InteropServices;

public struct GrowingString { }
