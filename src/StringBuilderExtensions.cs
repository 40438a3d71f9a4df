/*
 * Adds StringBuilder helpers for clearing in place and for writing a GameObject's parent chain as
 * a path.
 */
using UnityEngine;
using System.Text;

public static class StringBuilderExtensions {
    public static StringBuilder Empty(this StringBuilder builder)
    {
        builder.Length = 0;
        return builder;
    }

    
    public static StringBuilder AppendHierarchy(
            this StringBuilder builder,
            GameObject obj,
            char separator = '/') {
        if (obj == null) {
            return builder.Append("null");
        }

        string objName = obj.GetNonEditorName();
        Transform parent = obj.transform.parent;

        if (parent != null) {
            // The parent chain is written first, so names run root-first, e.g. Root, Arm, Hand
            // gives Root/Arm/Hand.
            return builder.AppendHierarchy(obj.transform.parent.gameObject, separator).Append(separator).Append(objName);
        } else {
            return builder.Append(objName);
        }
    }
}
