/*
 * Keeps player settings and progress in a local database under Application.persistentDataPath. A
 * single GAME row (id 0) holds sound, music, hint and shuffle counts and a JSON snapshot of an
 * unfinished level. A LEVELS table holds one row per reached level, keyed by the chapter*100+level
 * ID. Awake runs at order -99, between LevelData and GameData, and loads both tables into reactive
 * properties and the Levels dictionary. It then subscribes so that later assignments write back,
 * which means changing a stored Level object without reassigning it through Levels saves nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using BizzyBeeGames;
using dordenix.Utils;
using UniRx;
using UnityEngine;
using Debug = UnityEngine.Debug;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace dordenix.Mahjong.Data
{
    // 先于 GameData 初始化
    [DefaultExecutionOrder(-99)]
    public class DBData : BizzyBeeGames.SingletonComponent<DBData>
    {
    
        DB db;
        /// <summary>
        /// Opened from db once the tables are ensured. Every read and write after setup goes
        /// through it.
        /// </summary>
        AutoBox autoBox;

        /// <summary>
        /// Mirrors the LEVELS table. Adding a key inserts a row and replacing a key updates it.
        /// GameData also listens here to keep its counters.
        /// </summary>
        public ReactiveDictionary<int, Level> Levels { get; private set; } = new ReactiveDictionary<int, Level>();

        [Serializable]
        public class RestoreTile
        {
            public int x, y;
            public int suit;
        }

        /// <summary>
        /// Snapshot of a level in progress, stored as JSON in GameStore.restoreLevel. LevelId uses
        /// the chapter*100+level scheme that GameData splits apart.
        /// </summary>
        public class Restore
        {
            public int LevelId;
            public List<RestoreTile> tiles;
            public int time;
            public List<int> removes;
        }

        public class GameStore
        {
            public int id;
            public bool music = false;
            public bool sound = false;
            public int hint;
            public int shuffle;
            public int lastLevel;
            public string restoreLevel;
        }

        /// <summary>
        /// One level's stored progress. stars, time and IsGetRE only wrap the public fields s, t
        /// and r, which Clone copies field by field.
        /// </summary>
        public class Level
        {
            public int id;
            public int stars
            {
                get { return s; }
                set { s = value;}
            }

            [NonSerialized]
            private int? _levelIndex;
            /// <summary>
            /// Decodes the packed ID: 205 gives Chapter 2 and Lvl 5.
            /// </summary>
            public int Chapter => id / 100;
            public int Lvl => id % 100;

            /// <summary>
            /// One-based flat index taken from GameData.GetLevelIndex. It is computed on first read
            /// and then cached, and the cache is marked NonSerialized.
            /// </summary>
            public int LevelIndex
            {
                get
                {
                    if(!_levelIndex.HasValue)
                    {
                        _levelIndex = GameData.GetLevelIndex(Chapter, Lvl);
                    }

                    return _levelIndex.Value;
                }
            }

            public int time
            {
                get{ return t; }
                set{ t = value;}
            }
            
            public bool IsGetRE // 是否已经领取了红包
            {
                get { return r; }
                set { r = value; }
            }

            public int s;
            public int t;
            public bool r;

            public Level Clone()
            {
                return new Level
                {
                    id = id,
                    s = s,
                    t = t,
                    r = r
                };
            }
        }


        public BoolReactiveProperty Music { get; private set; } = new BoolReactiveProperty();
        public BoolReactiveProperty Sound { get; private set; } = new  BoolReactiveProperty();
        
        public IntReactiveProperty Hint { get; private set; } = new IntReactiveProperty();
        public IntReactiveProperty Shuffle { get; private set; } = new IntReactiveProperty();

        public ReactiveProperty<Restore> LevelRestore { get; private set; } = new ReactiveProperty<Restore>();

        protected GameStore Store { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            // Disposes the database when this object is destroyed. The ?. covers destruction
            // before db is assigned.
            this.gameObject.AddComponent<ObservableFinallyDestory>().OnDestroyAsObservable().Subscribe(_ => 
            {
                db?.Dispose();
            });
            // The root path is set before any DB is built, so the files land under the app's
            // persistent data folder.
            DB.Root(Application.persistentDataPath);
            db = new DB(1, "");
            var config = db.GetConfig();
            // Both tables are declared on the config before db.Open, so every later Get, Select
            // and Insert has a schema.
            config.EnsureTable<Level>("LEVELS", "id");
            config.EnsureTable<GameStore>("GAME", "id");
            autoBox = db.Open();
            // On the first run the GAME row is seeded with music and sound on and no hints or
            // shuffles.
            if (autoBox.Get("GAME", 0) == null)
            {
                autoBox.Insert("GAME", new GameStore { id = 0, music = true, sound = true, hint = 0, shuffle = 0});
            }
            Store = autoBox.Get<GameStore>("GAME", 0);

            Music.Value = Store.music;
            // The filter compares against Store, so the current value that ReactiveProperty emits
            // on subscribe causes no write. Each real change updates Store first and then saves
            // the whole row. Sound, Hint and Shuffle below follow the same pattern.
            Music.Where(v => v != Store.music).Subscribe(v => 
            {
                Store.music = v;
                autoBox.Update("GAME", Store);
            });

            Sound.Value = Store.sound;
            Sound.Where(v => v != Store.sound).Subscribe(v =>
            {
                Store.sound = v;
                autoBox.Update("GAME", Store);
            });
            
            Hint.Value= Store.hint;
            Hint.Where(v => v != Store.hint).Subscribe(v =>
            {
                Store.hint = v;
                autoBox.Update("GAME", Store);
            });
            
            Shuffle.Value = Store.shuffle;
            Shuffle.Where(v => v != Store.shuffle).Subscribe(v =>
            {
                Store.shuffle = v;
                autoBox.Update("GAME", Store);
            });

            // A null restoreLevel means there is no unfinished level. GameData reads this as
            // HasRestore false.
            LevelRestore.Value = Store.restoreLevel != null ? JsonUtility.FromJson<Restore>(Store.restoreLevel) : null;
            // This saves whenever the JSON differs from what is stored, so the value just loaded
            // causes no write.
            LevelRestore.Where(v => (v != null ? JsonUtility.ToJson(v) : null) != Store.restoreLevel).Subscribe(v =>
            {
                Store.restoreLevel = v != null ? JsonUtility.ToJson(v) : null;
                autoBox.Update("GAME", 0, Store);
            });

            // A new save gets level 0 (chapter 0, first level) with zero stars, so there is always
            // one playable level. GameData treats a single stored row as a first launch.
            if (autoBox.SelectCount("from LEVELS") == 0)
            {
                autoBox.Insert("LEVELS", new Level { id = 0, stars = 0, time = 0 });
            }

            var levels = autoBox.Select<Level>("from LEVELS");
            dordenix.Utils.Utils.DictFromArray<int, Level>(Levels, levels, level => level.id);

            // These handlers are attached only after the initial fill, so loading rows from the
            // database does not insert them again.
            Levels.ObserveAdd().Subscribe(e => 
            {
                autoBox.Insert("LEVELS", e.Value);
            });
            Levels.ObserveReplace().Subscribe(e => 
            {
                autoBox.Update("LEVELS", e.NewValue);
            });
        }

        /// <summary>
        /// If the caller passes back the very instance already stored, a copy is put in its place,
        /// so later edits to the caller's object leave the stored entry alone. Any assignment fires
        /// Add or Replace, and both persist the row.
        /// </summary>
        public void LevelInsertOrUpdate(Level level)
        {
            if(Levels.ContainsKey(level.id))
            {
                if(Levels[level.id] == level)
                {
                    Levels[level.id] = level.Clone();
                }
                else
                {
                    Levels[level.id] = level;
                }
            }
            else
            {
                Levels[level.id] = level;
            }
        }

        /// <summary>
        /// Removes the database files through the library's debug helper. Levels and the reactive
        /// properties in memory keep their current values.
        /// </summary>
        public void DeleteAll()
        {
            BoxSystem.DBDebug.DeleteDBFiles(new long[] { 1, 10, 20, -10 });
        }
    }
}
