using UnityEngine;
using Soomla.Store;
using System;

/// <summary>
/// Unity starts this script. It counts the launch and creates the shop that the shop screen calls.
/// </summary>
public class MainController : MonoBehaviour
{
    public SaveData saveData = new SaveData();
    public int firstLaunchRewardCoin = 250;    //初回起動時に渡すコイン
    public MyInAppPurchase myInAppPurchase = null;

    public void Start()
    {
        //起動回数を数えて保存する
        saveData.launchCount = PlayerPrefs.GetInt("launchCount") + 1;
        PlayerPrefs.SetInt("launchCount", saveData.launchCount);
        PlayerPrefs.Save();

        myInAppPurchase = new MyInAppPurchase(this, firstLaunchRewardCoin, onInitComplete, onInitError);
    }

    void onInitComplete()
    {
        Debug.Log("MainController : onInitComplete()");
    }

    void onInitError(string str)
    {
        Debug.Log("MainController : onInitError() : " + str);
    }
}

[Serializable]
public class SaveData
{
    public int launchCount = 0;
}
