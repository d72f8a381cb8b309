/*
 * Holds a sound's position, range, time and enemy as plain fields, plus a five-value enum of
 * threat rules.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RepoBots
{
    internal struct HeardSound
    {
        public Vector3 Position;
        public float Range;
        public float Time;
        public EnemyParent Enemy;
    }

    internal enum ThreatRule
    {
        Generic,
        Freeze,
        DontLook,
        Harmless,
        Explosive,
    }
}
