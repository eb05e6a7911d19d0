/*
 * Forwards pointer events on one star to its StarHandler: enter highlights stars up to this ID,
 * exit clears that range, and click triggers the rate action; down and up do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace WelbeVel.Rateme
{
    public class StarButton : MonoBehaviour, IPointerDownHandler,IEventSystemHandler,IPointerUpHandler,IPointerClickHandler,IPointerEnterHandler,IPointerExitHandler
    {
        /// <summary>
        /// ID and Handler are assigned by StarHandler.Start from the child index, not in the
        /// inspector.
        /// </summary>
        [HideInInspector]
        public int ID;
        [HideInInspector]
        public StarHandler Handler;
        public void OnPointerClick(PointerEventData eventData)
        {
            Handler.StarClicked();
        }

        public void OnPointerDown(PointerEventData eventData)
        {

        }

        public void OnPointerEnter(PointerEventData eventData)
        {
                Handler.HoverStar(ID);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
             Handler.HoverExitStar(ID);
        }

        public void OnPointerUp(PointerEventData eventData)
        {

        }
    }
}
