using UnityEngine;

/// <summary>
/// A grid of stock slots laid out from this object's transform: columns along its right, rows along
/// its forward. TryGetFreeSlot takes the first free slot; a block frees it when it leaves.
/// </summary>
public class StockManager : MonoBehaviour
{
    [Header("Grid")]
    public int rows = 2;
    public int columns = 3;
    public float spacing = 1.5f;

    private bool[] occupied; // занятые ячейки

    void Awake()
    {
        occupied = new bool[rows * columns];
    }

    public bool HasFreeSlot()
    {
        return System.Array.IndexOf(occupied, false) != -1;
    }

    // Занимает первую свободную ячейку и возвращает её позицию в мире
    public bool TryGetFreeSlot(out int index, out Vector3 position)
    {
        index = System.Array.IndexOf(occupied, false);
        position = Vector3.zero;
        if (index == -1) return false;

        occupied[index] = true;
        Vector3 local = new Vector3(index % columns * spacing, 0, index / columns * spacing);
        position = transform.position + transform.rotation * local;
        return true;
    }

    public void FreeSlot(int index)
    {
        if (index >= 0 && index < occupied.Length)
            occupied[index] = false;
    }
}
