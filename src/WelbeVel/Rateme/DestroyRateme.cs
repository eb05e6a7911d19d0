/*
 * Removes the popup root at once and has RatemeHandler record the time that starts the next wait.
 */
using UnityEngine;

namespace WelbeVel.Rateme
{
    public class DestroyRateme : MonoBehaviour {

        public GameObject Root;
        
        public void Destroy()
        {
            DestroyImmediate(Root);
            RatemeHandler.Instance.SetNextDisplay();
        }
    }
}
