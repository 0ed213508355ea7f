/*
 * Spins the barrels about their local z axis at currentSpeed degrees per second. ChangeSpeed(true)
 * makes Update ramp toward speedMax at accelerationUp per second, and false ramps back toward
 * speedMin at accelerationDown.
 */
using UnityEngine;


public class IgSannyGunRotation : MonoBehaviour
{
    public float speedMin = 100;
    public float speedMax = 500;
    public float accelerationUp = 800;
    public float accelerationDown = 100;
    public Transform barrels;

    float currentSpeed;
    bool speedUp;

    public void ChangeSpeed(bool second)
    {
        speedUp = second;
    }

    void Start()
    {
        currentSpeed = speedMin;
        speedUp = false;
    }

    void Update()
    {
        if (speedUp && currentSpeed != speedMax)
        {
            // MoveTowards never overshoots: from 100 at 800 per second, a 0.1 s frame gives 180.
            currentSpeed = Mathf.MoveTowards(currentSpeed, speedMax, accelerationUp * Time.deltaTime);
        }
        else if (!speedUp && currentSpeed != speedMin)
        {
            currentSpeed = Mathf.MoveTowards(currentSpeed, speedMin, accelerationDown * Time.deltaTime);
        }

        if (barrels != null)
        {
            Vector3 rot = barrels.localEulerAngles;
            rot.z += currentSpeed * Time.deltaTime;
            barrels.localEulerAngles = rot;
        }
    }
}
