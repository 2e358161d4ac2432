using UnityEngine;

// The lobby's side menu: shows one of its pages at a time.
public class sideMenuManager : MonoBehaviour
{
    public static sideMenuManager smm;

    public GameObject[] menus;
    public int index;

    private void Awake()
    {
        smm = this;
    }

    public void CycleIndex(int i)
    {
        index = i;
        for (int j = 0; j < menus.Length; j++)
        {
            if (menus[j] && menus[j].activeSelf != (j == i))
            {
                menus[j].SetActive(j == i);
            }
        }
    }
}
