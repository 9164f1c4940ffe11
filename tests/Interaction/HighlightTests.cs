/*
 * Tests how HighlightController ranks the states set in a HighlightingEffectConfiguration: a grab
 * outline wins over a hover tint, which wins over a marked tint. Dropping a state falls back to
 * the next one still active. A tint swaps the material to a highlight shader and sets its
 * HighlightColor; the outline adds mask and fill materials after the original one. The cube's
 * material is given a keyword and a render queue so a test can check that both are restored on
 * unmark.
 */
using System.Linq;
using Pritatec;
using UnityEngine;
using Xunit;
using static Pritatec.HighlightingEffectConfiguration;

namespace Spaces.Tests.Interaction
{
    public class HighlightTests : SceneTest
    {
        /// <summary>
        /// Property ID for reading the tint back from the material.
        /// </summary>
        private static readonly int TintId = Shader.PropertyToID("HighlightColor");
        private readonly SWX_XR_Controller hand;
        private readonly Grabbable cube;
        private readonly HighlightController highlight;
        private readonly Renderer renderer;
        private readonly Material paint;

        /// <summary>
        /// A highlight-type effect case with only its color set.
        /// </summary>
        private static EffectCase Tint(Color color) => new EffectCase { effectType = EffectType.Highlight, highlightConfig = new HighlightConfig { highlightColor = color } };

        /// <summary>A grabbable cube whose hover tints it cyan (red when locked), whose grab outlines it and whose mark tints it yellow.</summary>
        public HighlightTests()
        {
            hand = Spawn<SWX_XR_Controller>("Right Hand", null, ("isRight", true));
            // Hover uses one of two tints, depending on whether the cube is interactable; grab
            // uses a 3-wide green outline.
            var config = With(ScriptableObject.CreateInstance<HighlightingEffectConfiguration>(),
                ("hoveredInteractableSettings", Tint(Color.cyan)), ("hoveredNotInteractableSettings", Tint(Color.red)), ("markedSettings", Tint(Color.yellow)),
                ("GrabbedSettings", new EffectCase { effectType = EffectType.Outline, outlineConfig = new OutlineConfig { outlineWidth = 3f, defaultColor = Color.green } }));
            var cubeObject = new GameObject("Cube");
            cubeObject.SetActive(false);
            cubeObject.AddComponent<Rigidbody>();
            cubeObject.AddComponent<BoxCollider>();
            renderer = cubeObject.AddComponent<MeshRenderer>();
            // The first material instance; the asserts read its shader to see which effect is
            // applied.
            paint = renderer.materials[0];
            paint.shaderKeywords = new[] { "_EMISSION" };
            paint.renderQueue = 2450;
            cube = cubeObject.AddComponent<Grabbable>();
            highlight = cubeObject.AddComponent<HighlightController>();
            highlight.config = config;
            cubeObject.SetActive(true);
        }

        private string PaintShader => paint.shader.name;

        private string[] MaterialShaders => renderer.materials.Select(m => m.shader.name).ToArray();

        private void Hover() => EngineHost.Deliver(hand.gameObject, "OnTriggerStay", cube.GetComponent<BoxCollider>());

        private void Trigger(float value)
        {
            EngineHost.SetInput("right trigger", value);
            EngineHost.Step(0.02f);
        }

        [Fact]
        public void GrabbedWinsOverHoveredWhichWinsOverMarked()
        {
            highlight.MarkObject();
            Assert.Equal("Shader Graphs/SimpleHighlightShaderGraph", PaintShader);
            Assert.Equal(Color.yellow, paint.GetColor(TintId));

            Hover();
            Assert.Equal(Color.cyan, paint.GetColor(TintId));

            Trigger(1f);
            // While grabbed, the first material is back on Standard and two outline materials
            // follow it, the last carrying the outline color.
            Assert.Equal(new[] { "Standard", "Custom/Outline Mask", "Custom/Outline Fill" }, MaterialShaders);
            Assert.Equal(Color.green, renderer.materials[2].GetColor(Shader.PropertyToID("_OutlineColor")));

            Trigger(0f);
            // After release the outline materials are removed and the marked yellow tint is what
            // remains.
            Assert.Equal(new[] { "Shader Graphs/SimpleHighlightShaderGraph" }, MaterialShaders);
            Assert.Equal(Color.yellow, paint.GetColor(TintId));
        }

        [Fact]
        public void AHoveredLockedObjectGetsItsOwnTint()
        {
            // A locked cube takes the hoveredNotInteractableSettings tint.
            cube.IsInteractable = false;

            Hover();

            Assert.Equal(Color.red, paint.GetColor(TintId));
        }

        [Fact]
        public void UnmarkingRestoresTheMaterialAndAColourOverrideTintsTheMark()
        {
            var magenta = new Color(1f, 0f, 1f);
            // A color passed to MarkObject replaces the configured mark color and is exposed as
            // MarkedColorOverride.
            highlight.MarkObject(magenta);
            Assert.Equal(magenta, paint.GetColor(TintId));
            Assert.Equal(magenta, highlight.MarkedColorOverride);

            highlight.UnmarkObject();

            // Unmarking restores the original shader together with its keyword list and render
            // queue.
            Assert.Equal(new[] { "Standard" }, MaterialShaders);
            Assert.Equal(new[] { "_EMISSION" }, paint.shaderKeywords);
            Assert.Equal(2450, paint.renderQueue);
            Assert.False(highlight.IsMarked);
        }

        [Fact]
        public void DisablingTheControllerClearsTheMark()
        {
            highlight.MarkObject();

            // Disabling the component unmarks the object.
            highlight.enabled = false;

            Assert.False(highlight.IsMarked);
            Assert.Equal("Standard", PaintShader);
        }

        [Fact]
        public void AHighlightSetUpWithAnEmptyMeshSlotTintsTheOthers()
        {
            // A null entry in highlightedMeshes is skipped: the remaining renderer is still tinted
            // and no exception is logged.
            var lamp = Spawn<Highlighting>("Lamp", null, ("highlightedMeshes", new Renderer[] { null, renderer }));

            lamp.UpdatePropertiesAndActivateHighlight(new HighlightConfig { highlightColor = Color.green });

            Assert.Equal(Color.green, paint.GetColor(TintId));
            Assert.DoesNotContain(Logs, l => l.Type == LogType.Exception);
        }
    }
}
