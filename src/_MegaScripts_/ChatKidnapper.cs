using UnityEngine;
using UnityEngine.Networking;

//This scripts meant to be a marker than the manager should look for to know that this chat is more important and should be wrested from any listening chat manager

public class ChatKidnapper : MonoBehaviour
{
    private void OnEnable()
    {
        // The kidnap is skipped when no ChatManager exists yet.
        if (ChatManager.chatManager)
            ChatManager.chatManager.KidnapChat(transform);
    }

    private void OnDisable()
    {
        // Disabling asks for the chat back lazily. Destroying returns it at once.
        ChatManager.chatManager.TakeBackChatWhenConvenient(transform);
    }

    private void OnDestroy()
    {
        ChatManager.chatManager.ReturnChat(transform);
    }
}
