/*
 * Defines the automation error type and a subtype that carries the UiTarget whose DOM details must
 * be confirmed, with a message built from that target's Description.
 */
namespace ValvoVia.Automation;
public class CanonAutomationException : Exception
{
    public CanonAutomationException(string message) : base(message)
    {
    }
}

/// <summary>화면 요소의 실제 DOM 정보(id/name)가 필요할 때 던진다.</summary>
public sealed class CanonDomRequiredException : CanonAutomationException
{
    public CanonDomRequiredException(UiTarget target) : base(
        $"{target.Description}의 실제 DOM 정보(id/name)를 확인해야 합니다."
        + " [진단 모드]로 해당 화면 구조를 저장해 보내주세요.")
    {
        Target = target;
    }

    public UiTarget Target { get; }
}
