// Stand-in for BizzyBeeGames' SingletonComponent: one instance per type, set in Awake, or found among
// the live objects the first time it is asked for (subclasses may override Awake without base).
using UnityEngine;

namespace BizzyBeeGames
{
    public class SingletonComponent<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<T>();
                }
                return instance;
            }
        }

        protected virtual void Awake()
        {
            instance = this as T;
        }
    }
}
