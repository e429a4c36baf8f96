using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TMPro; // для TextMeshPro

/// <summary>
/// Takes carried blocks that match the requirements, one per deliveryInterval. When all are met, it
/// activates the finished building and disables itself.
/// </summary>
public class ConstructionSite : MonoBehaviour
{
    [System.Serializable]
    public struct ResourceRequirement
    {
        public ResourceType type;
        /// <summary>
        /// ResourceRequirement is a struct, so a changed copy must be written back into the list,
        /// as the delivery loop does.
        /// </summary>
        public int requiredAmount;
        public int currentAmount;
    }

    [Header("Requirements")]
    public List<ResourceRequirement> requirements = new List<ResourceRequirement>();

    [Header("Settings")]
    public float deliveryInterval = 0.5f;
    public GameObject finishedBuildingPrefab;
    public Transform spawnPoint;

    [Header("UI")]
    public TextMeshProUGUI statusText;

    private bool isCompleted = false;
    private Coroutine deliveryCoroutine;
    private PlayerInventory currentPlayer;
    private List<Block> pendingBlocks; // блоки, которые будут доставлены

    void Start()
    {
        if (spawnPoint == null) spawnPoint = transform;
        UpdateUI();
    }

    void OnTriggerEnter(Collider other)
    {
        // Once completed, the site ignores the player.
        if (!other.CompareTag("Player") || isCompleted) return;

        currentPlayer = other.GetComponent<PlayerInventory>();
        if (currentPlayer != null && deliveryCoroutine == null)
        {
            // Подготавливаем список блоков на доставку
            pendingBlocks = CollectBlocksToDeliver(currentPlayer);
            // The list is built once on entry. Blocks picked up while inside are only considered
            // after re-entering, and an empty list starts nothing.
            if (pendingBlocks.Count > 0)
            {
                deliveryCoroutine = StartCoroutine(DeliverBlocksGradually());
            }
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (!other.CompareTag("Player")) return;

        if (deliveryCoroutine != null)
        {
            StopCoroutine(deliveryCoroutine);
            deliveryCoroutine = null;
            // При выходе игрока оставшиеся блоки НЕ отменяются – они останутся у игрока,
            // но доставка прервётся. Игрок может снова войти, и тогда снова начнётся (пока есть место в стройке).
        }
        currentPlayer = null;
        pendingBlocks = null;
    }

    // Определяет, какие блоки из инвентаря игрока подойдут для стройки (с учётом уже доставленных количеств)
    private List<Block> CollectBlocksToDeliver(PlayerInventory player)
    {
        var result = new List<Block>();
        var carried = player.GetCarriedBlocks(); // список блоков из стопки

        // Проходим по требованиям и подбираем из стопки те, которые ещё нужны (в порядке требований)
        for (int i = 0; i < requirements.Count; i++)
        {
            var req = requirements[i];
            int needed = req.requiredAmount - req.currentAmount;
            if (needed <= 0) continue;

            // Ищем в стопке блоки нужного типа, сколько нужно
            int taken = 0;
            // The carried list is scanned from its end. If two requirements share a type, a block
            // may be listed twice; the Carried check in the delivery loop skips the second entry.
            for (int j = carried.Count - 1; j >= 0 && taken < needed; j--)
            {
                var block = carried[j];
                if (block.resourceType == req.type && block.currentState == Block.BlockState.Carried)
                {
                    result.Add(block);
                    taken++;
                }
            }
        }
        return result;
    }

    private IEnumerator DeliverBlocksGradually()
{
    int index = 0;
    while (index < pendingBlocks.Count && currentPlayer != null)
    {
        Block block = pendingBlocks[index];
        // Blocks that were scattered, delivered elsewhere or detached since the list was built are
        // skipped, but each still costs one interval wait.
        if (block != null && block.currentState == Block.BlockState.Carried &&
            block.transform.parent == currentPlayer.transform)
        {
            block.Deliver(GetDeliveryPoint());

            // Обновляем счётчик
            for (int i = 0; i < requirements.Count; i++)
            {
                // Only the first unmet requirement of this type is credited.
                if (requirements[i].type == block.resourceType &&
                    requirements[i].currentAmount < requirements[i].requiredAmount)
                {
                    var req = requirements[i];
                    req.currentAmount++;
                    requirements[i] = req;
                    break;
                }
            }
            UpdateUI();

            // Completion is checked after every block. Pending blocks that are left over stay with
            // the player.
            if (AllRequirementsMet())
            {
                CompleteConstruction();
                yield break;
            }
        }
        index++;
        yield return new WaitForSeconds(deliveryInterval);
    }
    // Clearing the reference lets a later entry start a new run, since entry requires
    // deliveryCoroutine to be null.
    pendingBlocks = null;
    deliveryCoroutine = null; // корутина завершилась сама
}

    private bool AllRequirementsMet()
    {
        foreach (var req in requirements)
        {
            if (req.currentAmount < req.requiredAmount) return false;
        }
        return true;
    }

    /// <summary>
    /// The point is created once as a child at the site's origin, and Find returns that same child
    /// on later calls.
    /// </summary>
    private Transform GetDeliveryPoint()
    {
        // Можно использовать пустой объект, расположенный в центре стройки
        Transform point = transform.Find("DeliveryPoint");
        if (point == null)
        {
            GameObject go = new GameObject("DeliveryPoint");
            go.transform.SetParent(transform);
            go.transform.localPosition = Vector3.zero;
            point = go.transform;
        }
        return point;
    }

    private void UpdateUI()
    {
        if (statusText != null)
        {
            string text = "";
            foreach (var req in requirements)
            {
                text += $"{req.type}: {req.currentAmount}/{req.requiredAmount}\n";
            }
            statusText.text = text;
        }
    }

    private void CompleteConstruction()
    {
        isCompleted = true;
        if (finishedBuildingPrefab != null)
        {
            // The referenced object is activated, not instantiated. spawnPoint is not used here.
            finishedBuildingPrefab.SetActive(true);
        }
        // Deactivating the object also stops its coroutines and trigger callbacks.
        gameObject.SetActive(false); // отключаем стройку

        if (statusText != null)
            statusText.text = "Построено!";
    }
}
