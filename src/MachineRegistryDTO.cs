/*
 * Serializable pairing of one license activation id with a list of MAC address strings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MachineRegistryDTO
{
    public string licenseActivationId;
    public List<string> macAddresses = new();
}
