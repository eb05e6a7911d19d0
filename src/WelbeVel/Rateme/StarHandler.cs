/*
 * Drives the rating popup: it gives each child star its index and this handler, shows the rate,
 * never and later buttons according to RatemeHandler's flags, and handles star clicks, never
 * clicks and hover highlighting.
 */
using UnityEngine;
using WelbeVel.Common;
using UnityEngine.UI;

namespace WelbeVel.Rateme
{
    public class StarHandler : MonoBehaviour
    {
        public GameObject StarRoot;
        public DestroyRateme DestroyHandler;


        public Sprite SelectedSprite;
        public Sprite UnselectedSprite;

        public GameObject RateButton;
        public GameObject NeverButton;
        public GameObject LaterButton;

        // Use this for initialization
        void Start()
        {
            // Every child of StarRoot must carry a StarButton; its index becomes the ID used for
            // hovering.
            for (int i = 0; i < StarRoot.transform.childCount; i++)
            {
                var star = StarRoot.transform.GetChild(i).GetComponent<StarButton>();
                star.ID = i;
                star.Handler = this;
            }
            if (RatemeHandler.Instance != null)
            {
                RateButton.SetActive(RatemeHandler.Instance.ShowRateButton);
                NeverButton.SetActive(RatemeHandler.Instance.ShowNeverButton);
                LaterButton.SetActive(RatemeHandler.Instance.ShowMaybeButton);
            }
        }

        public void StarClicked()
        {
            // A click on any star counts as rating: the popup is destroyed and the wait recorded,
            // then the store page opens and the prompt is disabled.
            DestroyHandler.Destroy();
            if (RatemeHandler.Instance != null)
            {
                RatemeHandler.Instance.ShowGamePage();
            }

        }

        public void NeverClicked()
        {
            if (RatemeHandler.Instance != null)
                RatemeHandler.Instance.DisableRateme();
        }

        public void HoverStar(int id)
        {
            // Highlights children 0 through id, so hovering ID 2 sets stars 0, 1 and 2. Exit
            // resets the same range.
            for (int i = 0; i < id + 1; i++)
            {
                StarRoot.transform.GetChild(i).GetComponent<Image>().sprite = SelectedSprite;
            }
        }

        public void HoverExitStar(int id)
        {
            for (int i = 0; i < id + 1; i++)
            {
                StarRoot.transform.GetChild(i).GetComponent<Image>().sprite = UnselectedSprite;
            }
        }
    }
}
