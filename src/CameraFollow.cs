using UnityEngine;

/// <summary>
/// Keeps the camera at target plus offset. Dragging with panMouseButton pans within maxPanDistance
/// of the base offset, the scroll wheel zooms, and a sphere cast stops the camera short of
/// obstacles.
/// </summary>
public class CameraFollow : MonoBehaviour
{
    [Header("References")]
    public Transform target;               // Игрок

    [Header("Follow Settings")]
    public Vector3 offset = new Vector3(0, 5, -5);
    public bool followInstant = true;
    public bool useGlobalZ = false;        // Если true – использует мировую ось Z при перемещении вперёд-назад

    [Header("Pan Settings (Right Mouse Button)")]
    public float panSensitivity = 0.05f;          // Чувствительность перемещения
    public float maxPanDistance = 3f;             // Максимальное отклонение от оффсета
    public int panMouseButton = 1;                // 0 = левая, 1 = правая
    public float returnSpeed = 5f;                // Скорость возврата к оффсету
    public float panSmoothness = 10f;             // Скорость сглаживания панорамирования
    public float rotationReturnSpeed = 5f;        // Скорость возвращения к исходному вращению

    [Header("Zoom Settings (Mouse Scroll)")]
    public float zoomSensitivity = 2f;
    public float minY = 9f;
    public float maxY = 28f;
    public float minZ = -9f;
    /// <summary>
    /// maxZ is more negative than minZ, so zoomLevel 1 means highest and farthest back.
    /// </summary>
    public float maxZ = -25f;

    [Header("Collision Settings")]
    public LayerMask collisionMask = ~0;          // По умолчанию все слои
    public float cameraRadius = 0.3f;             // Радиус луча для столкновений
    public float collisionPadding = 0.1f;         // Отступ от поверхности

    // ---------- Приватные переменные ----------
    private Vector3 currentOffset;                // Текущее смещение (с учётом панорамирования и зума)
    private Vector3 targetOffset;                 // Целевое смещение (без сглаживания)
    private bool isPanning;
    private Quaternion fixedRotation;              // Зафиксированное вращение при панорамировании
    private bool hasFixedRotation;
    private float zoomLevel;                       // 0..1 для плавного зума (вычисляется от offset.y)

    /// <summary>
    /// The zoom level comes from offset.y alone. offset.z is not read, so the starting offset may
    /// sit off the zoom line until the first scroll.
    /// </summary>
    void Start()
    {
        // Вычисляем начальный zoomLevel по начальному offset.y
        zoomLevel = Mathf.InverseLerp(minY, maxY, offset.y);
        zoomLevel = Mathf.Clamp01(zoomLevel);

        currentOffset = offset;
        targetOffset = offset;
    }

    void LateUpdate()
    {
        if (target == null)
        {
            Debug.LogWarning("Цель для камеры не назначена!");
            return;
        }

        bool wasPanning = isPanning;
        isPanning = Input.GetMouseButton(panMouseButton);

        // При старте панорамирования запоминаем текущее вращение и сбрасываем целевой оффсет
        if (isPanning && !wasPanning)
        {
            targetOffset = currentOffset;
            fixedRotation = transform.rotation;
            hasFixedRotation = true;
        }

        // При окончании панорамирования разрешаем камере поворачиваться нормально
        if (!isPanning && wasPanning)
        {
            hasFixedRotation = false;
        }

        // ---------- ЗУМ (только когда не панорамируем) ----------
        if (!isPanning)
        {
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            if (scroll != 0f)
            {
                // Scrolling up lowers zoomLevel and brings the camera closer. For example,
                // zoomLevel 0.5, scroll 0.1 and sensitivity 2 give 0.3, so Y = 14.7 and Z = -13.8
                // with the default limits.
                zoomLevel -= scroll * zoomSensitivity;
                zoomLevel = Mathf.Clamp01(zoomLevel);

                // Обновляем offset как Y и Z, потом вычисляем смещение
                Vector3 oldOffset = offset;
                float newY = Mathf.Lerp(minY, maxY, zoomLevel);
                float newZ = Mathf.Lerp(minZ, maxZ, zoomLevel);
                offset = new Vector3(offset.x, newY, newZ);

                // Сдвигаем targetOffset на ту же разницу, чтобы сохранить накопленное панорамирование
                Vector3 zoomDelta = offset - oldOffset;
                targetOffset = targetOffset + zoomDelta;
            }
        }

        // ---------- ПАНОРАМИРОВАНИЕ ----------
        if (isPanning)
        {
            Vector3 camRight = transform.right;
            Vector3 forwardAxis = useGlobalZ ? Vector3.forward : transform.forward;

            Vector3 horizontalMove = camRight * Input.GetAxis("Mouse X") * panSensitivity;
            // Mouse Y is negated, so dragging up moves the camera back along the axis. With the
            // camera's own forward, which points down at the target, panning also changes height.
            Vector3 forwardMove = forwardAxis * Input.GetAxis("Mouse Y") * panSensitivity * -1f;

            Vector3 newTargetOffset = targetOffset + horizontalMove + forwardMove;

            // Ограничиваем расстояние от базового offset
            Vector3 deviation = newTargetOffset - offset;
            // The deviation is clamped to a sphere around the base offset. For example, (3,0,4)
            // has length 5; with a maximum of 3 it becomes (1.8,0,2.4).
            if (deviation.magnitude > maxPanDistance)
            {
                deviation = deviation.normalized * maxPanDistance;
                newTargetOffset = offset + deviation;
            }

            targetOffset = newTargetOffset;
        }
        else
        {
            // Releasing the button pulls the target back to the base offset, so a pan is never
            // kept.
            targetOffset = offset;
        }

        // ---------- ПЛАВНОЕ ОБНОВЛЕНИЕ ТЕКУЩЕГО ОФФСЕТА ----------
        if (isPanning)
        {
            // Lerp with speed * deltaTime is frame-rate dependent easing. Once the factor reaches
            // 1, Lerp clamps it and the offset snaps.
            currentOffset = Vector3.Lerp(currentOffset, targetOffset, panSmoothness * Time.deltaTime);
        }
        else
        {
            // При возврате используем скорость возврата, чтобы учесть изменения от зума
            currentOffset = Vector3.Lerp(currentOffset, targetOffset, returnSpeed * Time.deltaTime);
        }

        Vector3 desiredPos = target.position + currentOffset;

        // Коллизия камеры (SphereCast)
        Vector3 collidedPos = CollideCamera(desiredPos);

        if (followInstant)
        {
            transform.position = collidedPos;
        }
        else
        {
            transform.position = Vector3.Lerp(transform.position, collidedPos, returnSpeed * Time.deltaTime);
        }

        // ---------- УПРАВЛЕНИЕ ВРАЩЕНИЕМ ----------
        if (isPanning && hasFixedRotation)
        {
            // Holding rotation during a pan keeps the pan axes (transform.right and
            // transform.forward) steady while the camera moves.
            transform.rotation = fixedRotation;
        }
        else
        {
            Quaternion desiredRotation = Quaternion.LookRotation((target.position - transform.position).normalized);
            transform.rotation = Quaternion.Slerp(transform.rotation, desiredRotation, rotationReturnSpeed * Time.deltaTime);
        }
    }

    // Коллизия камеры с препятствиями
    private Vector3 CollideCamera(Vector3 desiredPos)
    {
        // The sweep runs from the target to the desired position, so the camera stops short of
        // whatever stands between them and comes back once the way is clear.
        Vector3 direction = desiredPos - target.position;
        float distance = direction.magnitude;

        if (distance < 0.001f)
            return desiredPos;

        RaycastHit hit;
        if (Physics.SphereCast(target.position, cameraRadius, direction.normalized, out hit, distance, collisionMask))
        {
            // Padding stops the camera short of the hit surface. Clamping at 0 keeps it from
            // passing behind the target.
            float allowedDistance = Mathf.Max(0f, hit.distance - collisionPadding);
            return target.position + direction.normalized * allowedDistance;
        }

        return desiredPos;
    }

    void OnDrawGizmosSelected()
    {
        if (target == null)
            return;
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(target.position + currentOffset, cameraRadius);
    }
}
