// JS module of the launcher's LoginPanel.

// Ctrl+Shift+Space anywhere in the window toggles the hidden admin access of the login panel.
export function attachAdminShortcut(dotNetRef) {
    const onKeyDown = e => {
        if (e.ctrlKey && e.shiftKey && (e.code === "Space" || e.key === " ")) {
            e.preventDefault();
            dotNetRef.invokeMethodAsync("ToggleAdminAccessAsync");
        }
    };
    document.addEventListener("keydown", onKeyDown, true);
    return { dispose: () => document.removeEventListener("keydown", onKeyDown, true) };
}
