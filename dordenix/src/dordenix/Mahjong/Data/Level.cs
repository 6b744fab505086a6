/*
 * A level asset holding the tile positions for each layer and the target times. ChapterIndex,
 * ChapterLevelIndex, LevelID and LevelConditions are runtime-only properties that LevelData.Awake
 * fills.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace dordenix.Mahjong.Data
{

    [CreateAssetMenu]
    public class Level : ScriptableObject
    {
        [System.Serializable]
        public class Layer
        {
            public List<Vector2Int> Tiles = new List<Vector2Int>();
        }

        public List<Layer> Data;
        public float[] ConditionTimes;
        public int ChapterIndex { get; set; }

        public int ChapterLevelIndex { get; set; }
        public int LevelID { get; set; }

        /// <summary>
        /// Counts tiles across all layers: layers of 72 and 40 give 112.
        /// </summary>
        public int TilesNum
        {
            get
            {
                return Data.Sum(layer => layer.Tiles.Count);
            }
        }

        public float[] LevelConditions { get; set; }

        private int? _levelIndex;
        /// <summary>
        /// One-based flat index, computed once and then cached. It relies on LevelData.Awake having
        /// set ChapterIndex and ChapterLevelIndex first, or the cached value is built from zeros.
        /// </summary>
        public int LevelIndex
        {
            get
            {
                if(!_levelIndex.HasValue)
                {
                    _levelIndex = GameData.GetLevelIndex(ChapterIndex, ChapterLevelIndex);
                }

                return _levelIndex.Value;
            }
        }

    }
}
