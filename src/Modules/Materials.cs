using UnityEngine;

namespace SvenMod.Modules
{
    internal static class Materials
    {
        private static Shader hopoo;

        /// <summary>
        /// Moves a material on the engine's Standard shader onto the game's HGStandard shader in
        /// place, carrying its colour, texture and emission over. Other materials are returned as
        /// they are.
        /// </summary>
        internal static Material ConvertDefaultShaderToHopoo(Material material)
        {
            if (!material || !material.shader || material.shader.name != "Standard") return material;
            if (!hopoo) hopoo = AddressablesUtil.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            if (!hopoo) return material;
            Color color = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
            Texture texture = material.mainTexture;
            Color emission = material.HasProperty("_EmissionColor") ? material.GetColor("_EmissionColor") : Color.black;
            Texture emissionMap = material.HasProperty("_EmissionMap") ? material.GetTexture("_EmissionMap") : null;
            material.shader = hopoo;
            material.SetColor("_Color", color);
            material.SetTexture("_MainTex", texture);
            material.SetColor("_EmColor", emission);
            material.SetTexture("_EmTex", emissionMap);
            material.SetFloat("_EmPower", emission.r + emission.g + emission.b > 0f || emissionMap ? 1f : 0f);
            return material;
        }
    }
}
