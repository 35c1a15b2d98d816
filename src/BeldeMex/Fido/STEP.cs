namespace BeldeMex.Fido
{
    /// <summary>The U2F enrolment steps of the FIDO door, named in its replies' "type".</summary>
    public enum STEP
    {
        pre_enroll,
        enroll
    }
}
