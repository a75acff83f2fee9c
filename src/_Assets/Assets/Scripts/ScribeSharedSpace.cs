/*
 * Static values any code can reach: an app base path, a shared LoadingUtility, and a helper
 * passing messages to Utils.Notify.
 */
using UnityEngine;
using UnityEngine.UI;

public static class ScribeSharedSpace
{
   public static string AppBasePath;

   public static  LoadingUtility _LoadingUtility;

   public static async void NotifyAsync(string Message)
   {
        
          Utils.Notify(Message, -1);
       
   }
}
