/*
 * Declares an empty component with no behaviour, set to run in edit mode as well.
 */
using UnityEngine;

[ExecuteInEditMode]
public class IMPrefab : MonoBehaviour
{
}
