// Shared by the workload pages: the status line WorkloadForm.ShowStatus sends, and Esc to ask to stop.
window.benchStatus = function (text) { document.getElementById("status").textContent = text; };
document.addEventListener("keydown", function (e) {
  if (e.key === "Escape" && window.chrome && window.chrome.webview) window.chrome.webview.postMessage("stop");
});
