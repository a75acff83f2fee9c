/*
 * Carries a file name with its content encoded as Base64, in a form Unity's JsonUtility can
 * serialize.
 */
using System;
using UnityEngine;



[Serializable]
public class ScribeOpenRequest
{
    [SerializeField]
    public string Filename;

    [SerializeField]
    public string Base64;
   
}
