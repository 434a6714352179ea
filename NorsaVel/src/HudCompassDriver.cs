using UnityEngine;

namespace NorsaVel.Features
{
    /// <summary>
    /// Draws the HUD compass with IMGUI: a heading strip across the top of the screen, with dots for
    /// the other players, the active extraction point and the truck. Bearings are measured from
    /// north (+Z) toward east (+X); the strip shows HalfArc degrees either side of the local view.
    /// </summary>
    internal sealed class HudCompassDriver : MonoBehaviour
    {
        private const float HalfArc = 90f;
        private const float StripHeight = 24f;
        private const float DotSize = 8f;
        private static readonly string[] Cardinals = { "N", "E", "S", "W" };
        private GUIStyle _letterStyle;
        private Rect _strip;
        private float _heading;

        void OnGUI()
        {
            if (HudCompass.ShowCompass == null || !HudCompass.ShowCompass.Value) return;
            PlayerAvatar me = PlayerAvatar.instance;
            if (me == null || !SemiFunc.RunIsLevel()) return;

            Transform view = Camera.main != null ? Camera.main.transform : me.transform;
            _heading = Bearing(view.forward);
            float width = Mathf.Min(600f, Screen.width - 40f);
            _strip = new Rect((Screen.width - width) / 2f, 10f, width, StripHeight);
            if (_letterStyle == null)
            {
                _letterStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14, fontStyle = FontStyle.Bold };
                _letterStyle.normal.textColor = Color.white;
            }

            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.5f);
            GUI.DrawTexture(_strip, Texture2D.whiteTexture);
            GUI.color = Color.white;
            // The centre mark: whatever the player faces sits under it.
            GUI.DrawTexture(new Rect(_strip.center.x - 1f, _strip.y, 2f, StripHeight), Texture2D.whiteTexture);
            for (int i = 0; i < Cardinals.Length; i++)
            {
                float rel = Mathf.DeltaAngle(_heading, i * 90f);
                if (Mathf.Abs(rel) > HalfArc) continue;
                GUI.Label(new Rect(StripX(rel) - 12f, _strip.y, 24f, StripHeight), Cardinals[i], _letterStyle);
            }

            Vector3 from = me.transform.position;
            if (HudCompass.ShowPlayerDots.Value && GameDirector.instance != null)
            {
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (p == null || p == me) continue;
                    // Alive teammates are white, as on the map; dead ones take their death-head colour.
                    Color c = p.deadSet ? DeathHeadMapColor.GetHeadColor(p.playerDeathHead) : Color.white;
                    DrawDot(from, p.transform.position, c);
                }
            }
            if (HudCompass.ShowExtractionDot.Value)
            {
                foreach (ExtractionPoint ep in Object.FindObjectsOfType<ExtractionPoint>())
                    if (ep.StateIs(ExtractionPoint.State.Active)) DrawDot(from, ep.transform.position, Color.red);
            }
            // ResolveTruckDestination gives Vector3.zero when it finds no truck.
            Vector3 truck = TruckLine.ResolveTruckDestination();
            if (HudCompass.ShowTruckDot.Value && truck != Vector3.zero)
                DrawDot(from, truck, TruckLine.TruckLineColor);
            GUI.color = prev;
        }

        private static float Bearing(Vector3 dir) => Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

        // A direction outside the visible arc is pinned to the nearer edge of the strip.
        private float StripX(float relative) =>
            _strip.center.x + Mathf.Clamp(relative, -HalfArc, HalfArc) / HalfArc * (_strip.width / 2f);

        private void DrawDot(Vector3 from, Vector3 to, Color color)
        {
            float rel = Mathf.DeltaAngle(_heading, Bearing(to - from));
            GUI.color = color;
            GUI.DrawTexture(new Rect(StripX(rel) - DotSize / 2f, _strip.center.y - DotSize / 2f, DotSize, DotSize), Texture2D.whiteTexture);
        }
    }
}
