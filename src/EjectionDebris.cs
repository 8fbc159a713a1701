/*
 * Turns a GameObject into debris whose gravity and air drag are applied by this component rather
 * than by Unity, and removes the object once its lifetime runs out. MakePhysical must be called
 * first: it gets a Rigidbody and hands it to a new EjectionDebris, since FixedUpdate does nothing
 * while that body is null.
 */
using System;
using UnityEngine;

namespace EjectionSeats
{
    public class EjectionDebris : MonoBehaviour
    {
        private Rigidbody rb;
        public float lifetime = 45f;
        public float cdA = 0.3f;
        private float age = 0f;

        public static Rigidbody MakePhysical(GameObject go, Part reference, float mass, float lifetime, float cdA)
        {
            Rigidbody r = null;

            if (reference != null)
            {
                // A failed conversion is only logged; r stays null and the plain Rigidbody path
                // below takes over.
                try
                {
                    var po = physicalObject.ConvertToPhysicalObject(reference, go);
                    po.maxDistance = 3000f;
                    r = po.rb;
                }
                catch (Exception e)
                {
                    Log.Warn("physicalObject conversion failed: " + e.Message);
                }
            }
            if (r == null)
            {
                // Reuses an existing Rigidbody so the object never gets a second one.
                r = go.GetComponent<Rigidbody>() ?? go.AddComponent<Rigidbody>();
            }

            r.mass = mass;
            // Gravity and drag are off because FixedUpdate applies both itself; leaving them on
            // would count them twice.
            r.useGravity = false;
            r.drag = 0f;
            r.angularDrag = 0.3f;
            r.interpolation = RigidbodyInterpolation.Interpolate;
            r.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            var c = go.AddComponent<EjectionDebris>();
            c.lifetime = lifetime;
            c.cdA = cdA;
            c.rb = r;

            return r;
        }

        void FixedUpdate()
        {
            if (rb == null || !FlightGlobals.ready) return;

            // ensure no built-in drag from physicalObject conversion
            rb.drag = 0f;

            Vector3 worldPos = rb.worldCenterOfMass;
            CelestialBody body = FlightGlobals.getMainBody(worldPos);
            if (body == null) return;

            // gravity
            Vector3 gee = FlightGlobals.getGeeForceAtPosition(worldPos, body);
            rb.AddForce(gee, ForceMode.Acceleration);

            // atmospheric drag with explicit area
            if (body.atmosphere)
            {
                double alt = body.GetAltitude(worldPos);
                if (alt < body.atmosphereDepth)
                {
                    double pressure = body.GetPressure(alt);
                    double temperature = body.GetTemperature(alt);
                    double density = body.GetDensity(pressure, temperature);

                    // Gives velocity relative to the body's rotating air: the Krakensbane frame
                    // velocity is added back and the body's rotating-frame velocity at this point
                    // is subtracted.
                    Vector3 vel = rb.velocity + (Vector3)Krakensbane.GetFrameVelocity() - (Vector3)body.getRFrmVel(worldPos);
                    float speed = vel.magnitude;

                    // Skipping speeds under 0.1 also avoids dividing by a near-zero speed below.
                    if (speed > 0.1f)
                    {
                        // F = 0.5 * rho * v^2 * Cd * A
                        float dragForce = (float)(0.5 * density * speed * speed * cdA / 1000.0);
                        // For a mass of 0.1 the cap is 0.1 × 9.81 × 25 = 24.525.
                        dragForce = Mathf.Min(dragForce, rb.mass * 9.81f * 25f); // cap at 25G
                        rb.AddForce(-(vel / speed) * dragForce, ForceMode.Force);
                    }
                }
            }
        }

        void Update()
        {
            // Age counts frame time in seconds, so with the default lifetime the object is
            // destroyed after 45 seconds.
            age += Time.deltaTime;
            if (age > lifetime) Destroy(gameObject);
        }
    }
}
