/*
 * Menu-side multiplayer controls that check sign-in and then forward to NetworkGameHandler. The
 * processing flag blocks repeated quick-match and inbox requests. It is set when one starts and
 * cleared when OnStateChanged reports Playing, Finished, SetupFailed or Aborted.
 */
using GooglePlayGames.BasicApi.Multiplayer;
using UnityEngine;
using WelbeVel.Common;

namespace WelbeVel.Networking
{
    public class NetworkMenuHandler : MonoBehaviour
    {
        private bool processing;

        void OnEnable()
        {
            NetworkGameHandler.OnStateChanged += OnNetworkGameStateChanged;
            NetworkEvents.OnInvitationReceived += OnInvitationReceived;
        }

        void OnDisable()
        {
            NetworkGameHandler.OnStateChanged -= OnNetworkGameStateChanged;
            NetworkEvents.OnInvitationReceived -= OnInvitationReceived;
        }

        protected virtual void OnNetworkGameStateChanged(NetworkGameHandler.GameState state)
        {

            // SettingUp leaves processing set, so a request in progress keeps blocking new ones.
            switch (state)
            {
                case NetworkGameHandler.GameState.SettingUp:
                    break;
                case NetworkGameHandler.GameState.Playing:
                    processing = false;
                    break;
                case NetworkGameHandler.GameState.Finished:
                    processing = false;
                    break;
                case NetworkGameHandler.GameState.SetupFailed:
                    processing = false;
                    break;
                case NetworkGameHandler.GameState.Aborted:
                    processing = false;
                    break;
            }
        }

        void OnInvitationReceived(Invitation inv)
        {
        }

        protected bool Login()
        {
            // Returns the sign-in state as it is now. When not signed in, it starts authentication
            // but still returns false, so the calling action is dropped and must be retried after
            // sign-in completes.
            bool authenticated = Social.localUser.authenticated;
            if (!authenticated)
            {
                Social.localUser.Authenticate(state =>
                {
                });
            }
            return authenticated;
        }

        public void StartMatchMaking()
        {
            if (!Login() || processing)
                return;

            processing = true;
            Singleton<NetworkGameHandler>.Instance.CreateQuickGame();
        }

        public void CancelMatchMaking()
        {
            if (Login())
            {
                // CleanUp ends in Aborted, which clears processing through
                // OnNetworkGameStateChanged, unless the state was None.
                Singleton<NetworkGameHandler>.Instance.CleanUp();
            }
        }

        public void StartInvite()
        {
            if (Login())
            {
                // Neither checks nor sets processing.
                Singleton<NetworkGameHandler>.Instance.CreateWithInvitationScreen();
            }
        }

        public void StartInbox()
        {
            if (!Login() || processing)
                return;

            processing = true;
            Singleton<NetworkGameHandler>.Instance.AcceptFromInbox();
        }

        public void SignOut()
        {
            // The room is left before the platform sign-out.
            Singleton<NetworkGameHandler>.Instance.CleanUp();
            Singleton<NetworkGameHandler>.Instance.SignOut();
        }

        protected virtual void OnStatusUpdated(string status)
        {
        }

    }
}
