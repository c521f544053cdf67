/*
 * Wraps a list of license records that starts as an empty list rather than null.
 */
using System.Collections.Generic;
using UnityEngine;

public class Licenses
{
    public List<LicenseDTO> licenses = new();
}
