/*
 * Pairs a license activation id with a device nickname string.
 */
using UnityEngine;

public class UpdateNicknameDTO
{
    public string licenseActivationId;
    public string deviceNickName;
}
