/*
 * Networked button that pairs with an ExtractionPoint and reports presses through static hooks. On
 * Start, the master client or single player sends the paired point's PhotonView ID to every
 * client, and each client resolves it and raises OnPair. So SetExtractionPoint must run on the
 * master before Start, or the sync only logs an error. A click is broadcast to all clients, and
 * each one plays the press visuals and raises OnConfirm. Update then animates the press.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace com.github.valrovia.ExtractionPointConfirmButton.MonoBehaviours;

public class ConfirmButton : MonoBehaviour
{
    /// <summary>
    /// Static hooks shared by every instance, null-checked at each invoke, so an unassigned hook is
    /// simply skipped.
    /// </summary>
    public static Action<ExtractionPoint, ConfirmButton> OnPair;
    public static Action<ExtractionPoint> OnConfirm;
    public static Action<string> LogError;

    [SerializeField] private GameObject _objectObject;
    [SerializeField] private Transform _buttonVisualTransform;

    /// <summary>
    /// Press animation state: an active flag and a progress value running from 0 to 1.
    /// </summary>
    private bool _buttonAnimation;
    private float _buttonAnimationEval;

    private ExtractionPoint _extractionPoint;
    private PhotonView _photonView;

    private void Start()
    {
        // Both RPCs are sent through this PhotonView on the same GameObject.
        _photonView = GetComponent<PhotonView>();

        SyncExtractionPoint();
    }

    private void Update()
    {
        ButtonAnimation();
    }

    public void OnClick()
    {
        // RpcTarget.All also runs OnClickRPC on the sender, so the sender doesn't call it locally
        // as well.
        if (SemiFunc.IsMultiplayer())
            _photonView.RPC(nameof(OnClickRPC), RpcTarget.All);
        else
            OnClickRPC();
    }

    public void SetExtractionPoint(ExtractionPoint extractionPoint)
    {
        _extractionPoint = extractionPoint;
        // Raises OnPair only on this client; the other clients pair through
        // SyncExtractionPointRPC.
        OnPair?.Invoke(extractionPoint, this);
    }

    public void SetVisible(bool value)
    {
        if (_objectObject != null)
            _objectObject.SetActive(value);
    }

    private void SyncExtractionPoint()
    {
        // Only one peer sends the sync, so each client pairs once.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        if (_extractionPoint == null)
        {
            LogError?.Invoke("[ConfirmButton] Failed to sync extraction point: it is null.");
            return;
        }

        // In single player the point is already set locally, so no RPC is needed.
        if (SemiFunc.IsMultiplayer())
        {
            int extractionPointViewID = _extractionPoint.photonView.ViewID;
            _photonView.RPC(nameof(SyncExtractionPointRPC), RpcTarget.All, extractionPointViewID);
        }
    }

    [PunRPC]
    private void SyncExtractionPointRPC(int extractionPointViewID)
    {
        PhotonView photonView = PhotonNetwork.GetPhotonView(extractionPointViewID);
        if (photonView == null)
        {
            LogError?.Invoke("[ConfirmButton] Sync failed: extraction point PhotonView is null.");
            return;
        }

        if (!photonView.TryGetComponent(out ExtractionPoint extractionPoint))
        {
            LogError?.Invoke("[ConfirmButton] Sync failed: ExtractionPoint component is null.");
            return;
        }

        _extractionPoint = extractionPoint;
        OnPair?.Invoke(extractionPoint, this);
    }

    [PunRPC]
    private void OnClickRPC()
    {
        ButtonPushVisualsStart();
        OnConfirm?.Invoke(_extractionPoint);
    }

    private void ButtonPushVisualsStart()
    {
        // A repeat press during the animation doesn't restart it, but OnClickRPC still raises
        // OnConfirm.
        if (_extractionPoint == null || _buttonAnimation)
            return;

        // The press snaps the button to 0.1 height, below the 0.5 floor that ButtonAnimation
        // applies.
        _buttonVisualTransform.localScale = new Vector3(1f, 0.1f, 1f);
        _extractionPoint.soundButton.Play(_buttonVisualTransform.position);
        _buttonAnimationEval = 0f;
        _buttonAnimation = true;
    }

    private void ButtonAnimation()
    {
        if (_extractionPoint == null || !_buttonAnimation)
            return;

        // Progress rises at twice real time, so a press lasts 0.5 s; at 60 fps that is about 0.033
        // per frame, roughly 30 frames.
        _buttonAnimationEval += Time.deltaTime * 2f;
        _buttonAnimationEval = Mathf.Clamp01(_buttonAnimationEval);

        float eval = _extractionPoint.buttonPressAnimationCurve.Evaluate(_buttonAnimationEval);

        Color orange = new Color(1f, 0.5f, 0f, 1f);
        _buttonVisualTransform.GetComponent<MeshRenderer>().material.SetColor("_EmissionColor", Color.Lerp(orange, Color.white, eval));

        // This keeps the scale at half height or more; for example, a curve value of 0.2 gives a
        // height of 0.5.
        eval = Mathf.Clamp(eval, 0.5f, 1f);
        _buttonVisualTransform.localScale = new Vector3(1f, eval, 1f);

        // Resetting here lets the next press start a fresh animation.
        if (_buttonAnimationEval >= 1f)
        {
            _buttonAnimation = false;
            _buttonAnimationEval = 0f;
        }
    }
}
