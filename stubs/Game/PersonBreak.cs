// Stand-in for a hard knock the person causes: the nearest valuable of that name is hit as a hard knock would hit it.
using System.Linq;
using UnityEngine;

public static partial class Person
{
    public static string Break(string what)
    {
        var v = Object.FindObjectsOfType<ValuableObject>().Where(x => x.name.ToLowerInvariant().Contains(what.Trim().ToLowerInvariant()))
            .OrderBy(x => Vector3.Distance(x.transform.position, Me.transform.position)).FirstOrDefault();
        if (v == null) return "no valuable called " + what;
        var d = v.physGrabObject.impactDetector;
        d.Knock(300f / (d.fragility * d.fragilityMultiplier), v.physGrabObject.centerPoint);
        return $"knocked {v.name} hard: now ${v.dollarValueCurrent:0}";
    }
}
