// JS module of TorravioLogin: local time offset, device identity and the autofill sync of the sign-in form.

const deviceIdKey = "torravio-device-id";
let sync = null;

export function getTimeZoneOffsetMinutes() {
    // getTimezoneOffset is UTC minus local time; the component adds minutes to UTC.
    return -new Date().getTimezoneOffset();
}

export function getDeviceInfo() {
    let id = localStorage.getItem(deviceIdKey);
    if (!id) {
        id = crypto.randomUUID();
        localStorage.setItem(deviceIdKey, id);
    }
    return { id, name: browserName() + " (" + (navigator.platform || "unknown") + ")" };
}

function browserName() {
    const ua = navigator.userAgent;
    if (ua.includes("Edg/")) return "Edge";
    if (ua.includes("Firefox/")) return "Firefox";
    if (ua.includes("Chrome/")) return "Chrome";
    if (ua.includes("Safari/")) return "Safari";
    return "Browser";
}

function isAutofilled(input) {
    try { return input.matches(":autofill"); } catch { }
    try { return input.matches(":-webkit-autofill"); } catch { }
    return false;
}

export function attachCredentialAutofillSync(emailId, passwordId) {
    disposeCredentialAutofillSync();
    const state = { typed: false, autofilled: false, values: new Map(), timer: 0, onKey: null };
    // A key pressed in the form means the next password change was typed by hand.
    state.onKey = () => { state.typed = true; };
    document.addEventListener("keydown", state.onKey, true);

    const check = () => {
        const email = document.getElementById(emailId);
        const password = document.getElementById(passwordId);
        for (const input of [email, password]) {
            if (!input || state.values.get(input.id) === input.value) continue;
            state.values.set(input.id, input.value);
            if (input === password) state.autofilled = input.value !== "" && (isAutofilled(input) || !state.typed);
            // Blazor binds on "input": a value the browser filled in silently reaches it this way.
            input.dispatchEvent(new Event("input", { bubbles: true }));
        }
        const button = password?.form?.querySelector(".ax-login-button");
        button?.classList.toggle("ax-login-button--autofill-ready",
            state.autofilled && !!email?.value && !!password?.value);
        state.typed = false;
    };
    state.timer = setInterval(check, 200);
    sync = state;
}

export function disposeCredentialAutofillSync() {
    if (!sync) return;
    clearInterval(sync.timer);
    document.removeEventListener("keydown", sync.onKey, true);
    sync = null;
}

export function wasPasswordAutofilled() {
    return sync?.autofilled ?? false;
}
