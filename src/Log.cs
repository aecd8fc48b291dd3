/*
 * Writes the add-on's messages to the Unity log at info or warning level, each prefixed with the
 * add-on name.
 */
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace VesselPainter
{
    internal static class Log
    {
        internal static void UserInfo(string message)
        {
            Debug.Log("VesselPainter: " + message);
        }

        internal static void UserWarning(string message)
        {
            Debug.LogWarning("VesselPainter: " + message);
        }

        // Per-operation diagnostics - compiled out of the Release build.
        [Conditional("DEBUG")]
        internal static void Normal(string message)
        {
            // Because the attribute removes the call sites themselves, callers' argument
            // expressions such as string concatenation are not evaluated either.
            Debug.Log("VesselPainter: " + message);
        }
    }
}
