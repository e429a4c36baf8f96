/*
 * Sells carried blocks for coins. While a player stays inside the trigger, a coroutine runs every
 * deliveryInterval seconds. Each run takes the topmost carried block whose type has an accepted
 * price, sends it flying to deliveryTarget, and pays its price to the player and to a running
 * total shown in coinText. The inspector price list is turned into a dictionary once, in Awake.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

/// <summary>
/// One price entry per resource type; setting accept to false keeps that type out of the
/// dictionary, so this zone never takes it.
/// </summary>
[System.Serializable]
public class ResourcePrice
{
    public ResourceType type;
    public int value;
    public bool accept = true; // можно исключить отдельные типы
}

public class DeliveryZone : MonoBehaviour
{
    public Transform deliveryTarget;
    public float deliveryInterval = 0.5f;
    [Header("UI")]
    public TextMeshProUGUI coinText; // UI для отображения общего количества монет (если нужно)

    [Header("Prices")]
    public List<ResourcePrice> prices = new List<ResourcePrice>();

    // Словарь для быстрого доступа
    private Dictionary<ResourceType, int> priceDict = new Dictionary<ResourceType, int>();

    private int totalDelivered = 0;
    private Coroutine deliveryCoroutine;
    private PlayerInventory currentPlayer;

    void Awake()
    {
        BuildPriceDict();
    }

    /// <summary>
    /// The first accepted entry for a type wins, and later duplicates are only logged. The
    /// dictionary is built once, so price edits made after Awake are not seen.
    /// </summary>
    private void BuildPriceDict()
    {
        priceDict.Clear();
        foreach (var p in prices)
        {
            if (p.accept)
            {
                if (!priceDict.ContainsKey(p.type))
                    priceDict[p.type] = p.value;
                else
                    Debug.LogWarning($"Duplicate price for {p.type} in delivery zone {gameObject.name}");
            }
        }
        Debug.Log($"Delivery zone {gameObject.name} accepts {priceDict.Count} resource types");
    }

    /// <summary>
    /// Runs on every physics step while the player is inside. The null check keeps exactly one
    /// delivery loop running.
    /// </summary>
    void OnTriggerStay(Collider other)
    {
        if (!other.CompareTag("Player"))
        {
            Debug.Log("Non-player entered zone: " + other.tag);
            return;
        }

        currentPlayer = other.GetComponent<PlayerInventory>();
        if (currentPlayer == null)
        {
            Debug.LogError("PlayerInventory component not found on player");
            return;
        }

        if (deliveryCoroutine == null)
        {
            deliveryCoroutine = StartCoroutine(DeliverBlocks());
        }
    }

    void OnTriggerExit(Collider other)
    {
        // Stopping the loop here also clears its reference, so the next stay can start a fresh
        // one.
        if (!other.CompareTag("Player")) return;

        if (deliveryCoroutine != null)
        {
            StopCoroutine(deliveryCoroutine);
            deliveryCoroutine = null;
        }
        currentPlayer = null;
    }

    private IEnumerator DeliverBlocks()
    {
        while (currentPlayer != null)
        {
            if (currentPlayer.CarriedCount > 0)
            {
                var carried = currentPlayer.GetCarriedBlocks();
                Block toDeliver = null;

                // Ищем блок, который можно доставить (тип есть в словаре)
                for (int i = carried.Count - 1; i >= 0; i--)
                {
                    var block = carried[i];
                    if (block.currentState == Block.BlockState.Carried &&
                        priceDict.ContainsKey(block.resourceType))
                    {
                        toDeliver = block;
                        break;
                    }
                }

                if (toDeliver != null)
                {
                    Debug.Log($"Delivering {toDeliver.resourceType} for {priceDict[toDeliver.resourceType]} coins");

                    // Deliver removes the block from the inventory, so the next tick sees a
                    // shorter list.
                    toDeliver.Deliver(deliveryTarget);
                    // totalDelivered counts the coins paid here, and coinText shows them.
                    totalDelivered += priceDict[toDeliver.resourceType];
                    if (coinText != null)
                        coinText.text = totalDelivered.ToString();

                    // Начисляем игроку деньги по цене
                    int price = priceDict[toDeliver.resourceType];
                    currentPlayer.AddMoney(price);
                }
            }
            // The wait also runs when nothing was delivered, so the zone checks at most once per
            // interval.
            yield return new WaitForSeconds(deliveryInterval);
        }
        // Reached only if currentPlayer becomes null while the loop runs; a stopped coroutine
        // never gets here.
        deliveryCoroutine = null;
    }
}
