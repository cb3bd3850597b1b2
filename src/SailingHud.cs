/*
 * Adds extra throttle arrows to the ship HUD. SailingHud clones existing rudder arrow images once,
 * placing two beyond the fastest forward arrow and one beyond the backward arrow, all hidden at
 * first. A Harmony postfix on Hud.UpdateShipHud reads the controlled ship's StormSailing gear on
 * each call. It attaches SailingHud to the Hud only once a gear is active and then shows just the
 * clone matching that gear.
 */
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using System.Linq;

namespace LanbeNor;

internal sealed class SailingHud : MonoBehaviour
{
    private GameObject fourth;
    private GameObject fifth;
    private GameObject reverse;

    private void Awake()
    {
        Hud hud = GetComponent<Hud>();
        // Sorting by anchored y puts the highest arrow last, so at least two images are needed.
        // Example: a top arrow at y 40 and the next at 20 give a step of 20, placing clones at 60
        // and 80.
        Image[] arrows =
            hud.m_rudderFastForward.GetComponentsInChildren<Image>(true)
                .OrderBy(image => image.rectTransform.anchoredPosition.y)
                .ToArray();
        Image source = arrows[arrows.Length - 1];
        Image lower = arrows[arrows.Length - 2];
        Vector2 step = source.rectTransform.anchoredPosition - lower.rectTransform.anchoredPosition;
        fourth = CloneArrow(source, step, "Sysaro fourth throttle");
        fifth = CloneArrow(source, step * 2f, "Sysaro fifth throttle");

        Image backward = hud.m_rudderBackward.GetComponentInChildren<Image>(true);
        // The negated step goes through world space so it fits the backward arrow's parent, whose
        // transform may differ from the forward one.
        Vector3 reverseStep = backward.transform.parent.InverseTransformVector(
            source.transform.parent.TransformVector(-step));
        reverse = CloneArrow(backward, reverseStep, "Sysaro second reverse throttle");
    }

    private static GameObject CloneArrow(Image source, Vector2 offset, string name)
    {
        Image clone = Instantiate(source, source.transform.parent);
        clone.name = name;
        clone.rectTransform.anchoredPosition += offset;
        clone.gameObject.SetActive(false);
        return clone.gameObject;
    }

    private void OnDestroy()
    {
        if (fourth != null) Destroy(fourth);
        if (fifth != null) Destroy(fifth);
        if (reverse != null) Destroy(reverse);
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateShipHud))]
    private static class ExtraThrottles
    {
        private static void Postfix(Hud __instance, Player player)
        {
            Ship ship = player.GetControlledShip();
            SailingGear activeGear = __instance.IsVisible() && ship != null
                ? ship.GetComponent<StormSailing>()?.Gear ?? SailingGear.None
                : SailingGear.None;
            SailingHud sailingHud = __instance.GetComponent<SailingHud>();
            if (activeGear != SailingGear.None && sailingHud == null)
            {
                sailingHud = __instance.gameObject.AddComponent<SailingHud>();
            }
            if (sailingHud != null)
            {
                sailingHud.fourth.SetActive(activeGear == SailingGear.Fourth);
                sailingHud.fifth.SetActive(activeGear == SailingGear.Fifth);
                sailingHud.reverse.SetActive(activeGear == SailingGear.Reverse);
            }
        }
    }
}
