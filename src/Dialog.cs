/*
 * Shows the dialog prompt and cloud while the player is in the trigger and hides them, along with
 * the window, on exit. Pressing E while in range opens the window and hides the prompts.
 */
using UnityEngine;
public class Dialog : MonoBehaviour
{
    public GameObject Window;
    public GameObject dialog;
    public GameObject cloud;
    private bool playerInRange;
    private void OnTriggerEnter(Collider col)
    {
        if (col.CompareTag("Player"))
        {
            playerInRange = true;
            dialog.SetActive(true);
            cloud.SetActive(true);
        }
    }
    private void OnTriggerExit(Collider col)
    {
        if (col.CompareTag("Player"))
        {
            playerInRange = false;
            dialog.SetActive(false);
            cloud.SetActive(false);
            // The window is closed only if it is open, so leaving never leaves it showing.
            if (Window.activeSelf)
            {
                Window.SetActive(false);
            }
        }
    }
    private void Update()
    {
        // GetKeyDown is true only on the frame the key goes down, so holding E does not retrigger.
        if (playerInRange && Input.GetKeyDown(KeyCode.E))
        {
            Window.SetActive(true);
            cloud.SetActive(false);
            dialog.SetActive(false);
        }
    }
}
