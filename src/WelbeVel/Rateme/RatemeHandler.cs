/*
 * Decides when to show a rating prompt prefab. On each level load, the active scene's TimeTables
 * entry has its counter raised, provided enough hours have passed since the stored show time or
 * the entry ignores time. When the counter reaches ShowAfterCount, the prefab is instantiated and
 * the counter reset. The show time is kept in PlayerPrefs either as game time carried across
 * launches by an offset or as a wall-clock string, as chosen by UseGameTime. A disabled flag, set
 * by the rate and never actions, makes the handler destroy its own object.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine.SceneManagement;
using WelbeVel.Common;
using UnityEngine.Events;

namespace WelbeVel.Rateme
{
    public class RatemeHandler : Singleton<RatemeHandler>
    {
        /// <summary>
        /// Hours since the stored show time, as text, refreshed by each IsAllowedToDisplay call.
        /// </summary>
        public string Difference { get; private set; }

        public string ProductName;
        public GameObject Prefab;
        public string AndroidID;
        public string iOSGameID;
        public bool UseGameTime = true;

        public bool ShowRateButton;
        public bool ShowNeverButton;
        public bool ShowMaybeButton;

        public UnityEvent OnClose;
        public UnityEvent OnShow;

        [ HideInInspector]
        public List<RatemeTimeTable> TimeTables = new List<RatemeTimeTable>();
        /// <summary>
        /// Elapsed hours must be at least this value before a timed prompt is allowed.
        /// </summary>
        [Header("The amount of hours allowed to show again")]
        public float ShowAgainTime;
        /// <summary>
        /// When no show time is stored yet, true starts the wait from now instead of allowing the
        /// first prompt at once.
        /// </summary>
        public bool WaitForInitialCycle;
        /// <summary>
        /// Game time from earlier launches, loaded from timeroffset and added to Time.time so that
        /// waits span restarts.
        /// </summary>
        private float offset;

        // Use this for initialization
        void Start()
        {
            offset = PlayerPrefs.GetFloat("timeroffset", 0);
            AndroidID = Application.bundleIdentifier;
            ValidateRateme();
        }

        void OnValidate()
        {

            AndroidID = Application.bundleIdentifier;

        }

        internal void ShowGamePage()
        {
            DisableRateme();
            Application.OpenURL("market://details?id=" + AndroidID);
        }

        private void ValidateRateme()
        {
            // Once disabled, the handler destroys its own object, both at start and straight after
            // DisableRateme.
            if (IsDisabled())
                DestroyImmediate(gameObject);
        }

        void OnLevelWasLoaded()
        {
            if (WillBeDestroyed)
                return;
            ProcessRateme();
        }

        private void ProcessRateme()
        {
            if (IsDisabled())
                return;

            var levelName = SceneManager.GetActiveScene().name;
            // SingleOrDefault throws if two entries share a scene name; a scene with no entry
            // shows nothing.
            var timeTable = TimeTables.SingleOrDefault(x => x.Name == levelName);
            if (timeTable == null)
                return;
            if (!timeTable.IgnoreTime && !IsAllowedToDisplay())
                return;

            var index = TimeTables.IndexOf(timeTable);
            TimeTables[index].Count++;
            // With ShowAfterCount 3, the third allowed load of that scene shows the prompt and
            // sets Count back to 0.
            if (TimeTables[index].Count >= TimeTables[index].ShowAfterCount)
            {
                ShowNow();
                TimeTables[index].Count = 0;
            }
        }

        /// <summary>
        /// Shows only while the prompt is not disabled; ShowNow on its own ignores that flag.
        /// </summary>
        public void SecureShowNow()
        {
            if (IsDisabled())
                return;
            ShowNow();
        }

        public void ShowNow()
        {
            if (WillBeDestroyed)
                return;
            Instantiate(Prefab);
            if (OnShow != null)
                OnShow.Invoke();
        }

        internal void DisableRateme()
        {

            PlayerPrefs.SetInt("ratemeDisabled", 1);
            ValidateRateme();
            if (OnClose != null)
                OnClose.Invoke();
        }

        public bool IsDisabled()
        {

            if (PlayerPrefs.GetInt("ratemeDisabled", 0) == 1)
            {
                return true;
            }
            return false;
        }

        #region Showtime

        private void SetShowTimePrefs()
        {
            if (UseGameTime)
            {
                // Zeroing offset puts the stored time and the value saved at quit on one timeline.
                // Example: shown at Time.time 100 and quit at 400, timeroffset becomes 400; at 50
                // seconds into the next launch, now is 450, so 350 seconds have passed.
                offset = 0;
                PlayerPrefs.SetFloat("ratemedate", Time.time);

            }
            else
                PlayerPrefs.SetString("ratemedate", DateTime.Now.ToString());
        }


        public void SetNextDisplay()
        {
            SetShowTimePrefs();
            if (OnClose != null)
                OnClose.Invoke();
        }

        private bool IsAllowedToDisplay()
        {
            // With no stored time, the first check either starts the wait now and falls through to
            // an elapsed time near zero, or allows display at once.
            if (!PlayerPrefs.HasKey("ratemedate") && WaitForInitialCycle)
                SetShowTimePrefs();
            else if (!PlayerPrefs.HasKey("ratemedate"))
                return true;
            if (UseGameTime)
            {
                float ratemeDate = PlayerPrefs.GetFloat("ratemedate");
                float now = Time.time + offset;
                // Converts seconds to hours: 7200 elapsed seconds gives 2, which passes when
                // ShowAgainTime is 2.
                var hours = ((now - ratemeDate) / 60) / 60;
                Difference = hours.ToString();
                return hours >= ShowAgainTime;
            }
            else
            {
                DateTime convertedDate = Convert.ToDateTime(PlayerPrefs.GetString("ratemedate"));
                DateTime now = DateTime.Now;
                var hours = (now - convertedDate).TotalHours;
                Difference = (now - convertedDate).TotalHours.ToString();
                return hours >= ShowAgainTime;
            }
        }



        #endregion
        /// <summary>
        /// Deletes the three stored keys; the in-memory offset and table counters are left
        /// unchanged.
        /// </summary>
        public void Reset()
        {
            PlayerPrefs.DeleteKey("ratemeDisabled");
            PlayerPrefs.DeleteKey("ratemedate");
            PlayerPrefs.DeleteKey("timeroffset");
        }


        void OnApplicationQuit()
        {
            // Saves the game time so far, this launch's and the offset it began with, for the next launch.
            if (UseGameTime)
                PlayerPrefs.SetFloat("timeroffset", Time.time + offset);
        }
    }


    [System.Serializable]
    public class RatemeTimeTable
    {
        public string Name = string.Empty;
        public int ShowAfterCount;

        public int Count;
        public bool IgnoreTime;
    }
}
