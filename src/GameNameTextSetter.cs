/*
 * Sets the sibling Text to Prefix, the product name and PostFix once at Start.
 */
using UnityEngine;

public class GameNameTextSetter : MonoBehaviour
{
    public string Prefix = string.Empty;
    public string PostFix = "?";
    // Use this for initialization
	void Start () {
        GetComponent<UnityEngine.UI.Text>().text = Prefix + Application.productName + PostFix;
	}
}
