/*
 * Holds a token, its game object and an index as public fields.
 */
using UnityEngine;

public class GroupInfo
{
    public Token token;
    public GameObject obj;
    public int index;
}
