/*
 * Contract for types that report an IgModTag through ModTag().
 */
using UnityEngine;


public interface IgModTagged {
    IgModTag ModTag();
}
