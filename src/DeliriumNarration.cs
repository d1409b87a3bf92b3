/*
 * Shows one random narration line by cloning the message HUD's centre text, then fades it out and
 * destroys it six seconds later. Only one line exists at a time, because Show clears the previous
 * one through the static Current.
 */
using TMPro;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    public sealed class DeliriumNarration : MonoBehaviour
    {
        private static readonly string[] Phrases =
        {
            "El mundo se abre… y tu espíritu ya no recuerda dónde termina tu cuerpo.",
            "Los velos caen. Por un instante, ves el mundo como lo contemplan los dioses.",
            "Valhalla abre sus ojos… y algo dentro de ti responde.",
            "Tu cuerpo sigue aquí. Tu espíritu ya no."
        };
        private static DeliriumNarration Current; private TMP_Text Text; private float Born;
        internal static void Show()
        {
            Clear(); MessageHud hud = MessageHud.instance; if (!hud || !hud.m_messageCenterText) return;
            TMP_Text text = Instantiate(hud.m_messageCenterText, hud.m_messageCenterText.transform.parent);
            text.name = "VM.Delirio.Narration"; text.gameObject.SetActive(true); text.raycastTarget = false; text.text = Phrases[Random.Range(0, Phrases.Length)];
            // The fade uses unscaled time, so it runs on schedule even when game time is slowed or
            // paused.
            text.CrossFadeAlpha(1f, 0f, true); text.alpha = 1f; Current = text.gameObject.AddComponent<DeliriumNarration>(); Current.Text = text; Current.Born = Time.unscaledTime;
        }
        internal static void Clear() { if (Current) Destroy(Current.gameObject); Current = null; }
        private void Update()
        {
            float age = Time.unscaledTime - Born;
            // Full opacity until 5 s, then a linear fade to zero at 6 s: at 5.5 s the alpha is
            // 0.5.
            Text.alpha = Mathf.Clamp01(6f - age);
            if (age >= 6f) Destroy(gameObject);
        }
    }
}
