// Stand-in for the Unity engine: layer bit mask and the project's fixed layer names. Not the engine.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;

        /// <summary>Default 0, UI 5, Player 8, Enemy 9, Environment 10; -1 for any other name.</summary>
        public static int NameToLayer(string name) => name switch
        {
            "Default" => 0,
            "UI" => 5,
            "Player" => 8,
            "Enemy" => 9,
            "Environment" => 10,
            _ => -1,
        };
    }
}
