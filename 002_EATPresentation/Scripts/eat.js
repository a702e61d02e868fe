// The script of the Index page: calls DefaultController's actions and shows their answers.
function post(action, data, done) {
    var request = new XMLHttpRequest();
    request.open("POST", "/Default/" + action);
    request.onload = function () {
        var answer;
        try { answer = JSON.parse(request.responseText); } catch (e) { answer = { MsgType: "error", MsgSubject: action, MsgContent: request.statusText }; }
        done(answer);
    };
    request.send(data);
}

function showMessage(answer) {
    var message = document.getElementById("message");
    message.className = answer.MsgType || "";
    message.textContent = (answer.MsgSubject || "") + ": " + (answer.MsgContent || "");
}

document.getElementById("loginForm").onsubmit = function (event) {
    event.preventDefault();
    post("Login", new FormData(this), showMessage);
};
