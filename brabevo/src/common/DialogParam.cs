/*
 * Holds two optional float settings and a bool callback used to configure a dialog.
 */
using System;
using UnityEngine;

namespace brabevo.common{
    public struct DialogParam{
        public System.Nullable<float> showClose;
        public System.Nullable<float> showComfire;
        public System.Action<bool> callback;
    }

}
