/*
 * Scene-wide audio player with separate music and sound sources, reached through the static
 * instance that Awake sets. Volumes follow the saved Music and Sound settings. Named sound effects
 * come from the serialized clip array, indexed by clip name.
 */
using BizzyBeeGames;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using dordenix.Mahjong.Data;
using dordenix.Utils;
using UnityEngine.Audio;
using UniRx;

namespace dordenix.Mahjong
{
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager instance { get; private set; }

        public AudioSource musicPlayer;
        public AudioSource soundPlayer;
        private const float DEFAULT_VOLUME = 1;
        [SerializeField]
        public AudioClip[] sounds;
        Dictionary<string, AudioClip> soundsDict;

        void Awake()
        {
            instance = this;
            DBData.Instance.Music.Subscribe(e => {
                // Music on gives volume 0.3 and off gives 0, while sound on uses DEFAULT_VOLUME.
                musicPlayer.volume = e ? 0.3f : 0;
            });
            DBData.Instance.Sound.Subscribe(e => {
                soundPlayer.volume = e ? DEFAULT_VOLUME : 0;
            });

            soundsDict = new Dictionary<string, AudioClip>();
            // Keys are clip names. When two clips share a name, the later one in the array
            // replaces the earlier one.
            soundsDict.DictFromArray(sounds, s => s.name);
        }

        public void pause() {
            musicPlayer.Pause();
        }

        /// <summary>
        /// With no argument, or the clip already loaded, it calls Play on the current clip. Only a
        /// different, non-null clip stops playback and swaps the clip in.
        /// </summary>
        public void playMusic(AudioClip music = null)
        {
            if (musicPlayer != null)
            {
                //停止当前播放音乐
                if (music != null && musicPlayer.clip != music)
                {
                    musicPlayer.Stop();
                    musicPlayer.clip = music;
                }
                musicPlayer.Play();
            }
        }

        public void playSound(AudioClip clip)
        {
            soundPlayer.PlayOneShot(clip);
        }

        public void playSound(string clipname)
        {
            // An unknown name plays nothing and raises no error.
            if (soundsDict.ContainsKey(clipname))
                soundPlayer.PlayOneShot(soundsDict[clipname]);
        }

        public void stop() {
            musicPlayer.Stop();
            soundPlayer.Stop();
        }
    }
}
