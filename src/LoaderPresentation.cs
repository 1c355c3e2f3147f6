using UnityEngine;
using Object = UnityEngine.Object;

namespace ChunkLoader
{
    // ------------------------------------------------------------------
    //  The look of the loader piece: steady glow and area guide
    // ------------------------------------------------------------------

    internal static class LoaderPresentation
    {
        public static Renderer FindWardModel(GameObject prefab)
        {
            foreach (PrivateArea area in prefab.GetComponentsInChildren<PrivateArea>(true))
            {
                if (area.m_model != null)
                    return area.m_model;
            }
            return null;
        }

        public static void SetEmission(Renderer renderer, Color glow)
        {
            // The ward glowed only while enabled. The loader's own material clones glow for good.
            foreach (Material m in renderer.sharedMaterials)
            {
                if (m != null && m.HasProperty("_EmissionColor"))
                    m.SetColor("_EmissionColor", glow);
            }
        }

        public static void ReplaceWardGuide(GameObject prefab)
        {
            // The circle shows the builder the square that one loader keeps loaded. Example: r = 1
            // keeps 3 zones of 64 m, so the radius is 96 m.
            float radius = (2 * Plugin.LoadRadiusZones.Value + 1) * ZoneSystem.c_ZoneSize / 2f;
            CircleProjector[] guides = prefab.GetComponentsInChildren<CircleProjector>(true);
            if (guides.Length > 0)
            {
                // A second Configure keeps the guide it already has.
                guides[0].m_radius = radius;
                return;
            }
            GameObject ward = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Plugin.VanillaBasePrefab) : null;
            PrivateArea area = ward != null ? ward.GetComponent<PrivateArea>() : null;
            if (area == null || area.m_areaMarker == null)
                return;
            GameObject guide = Object.Instantiate(area.m_areaMarker.gameObject, prefab.transform);
            guide.GetComponent<CircleProjector>().m_radius = radius;
        }
    }
}
